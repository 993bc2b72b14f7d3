using Newtonsoft.Json;

//@ [Include (client)]

/// <summary> Вход: id контура </summary>
public class HubServersProjectsContoursCertInitObject {
	/// <summary>
	/// The only input is the contour id. Server and project are not passed.
	/// </summary>
	public long ContourId { get; set; }
}

/// <summary> Результат: id операции и лог-файл </summary>
public class HubServersProjectsContoursCertProcessResult {
	public long OperationId { get; set; }
	public string LogName { get; set; }
}
