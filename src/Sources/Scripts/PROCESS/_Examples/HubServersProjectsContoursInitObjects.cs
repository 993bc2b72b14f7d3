using Newtonsoft.Json;

//_ [Include (server)]

/// <summary> Вход: сервер, проект и поля создаваемого контура. Платформенные из формы: ServerId, ProjectId </summary>
public class HubServersProjectsContoursAddInitObject {
	public long ServerId { get; set; }
	public long ProjectId { get; set; }
	public string Name { get; set; }
	public string Domain { get; set; }
	/// <summary>
	/// According to the error codes, a dynamic Mode needs Branch and a sealed Mode needs
	/// AppVersion.
	/// </summary>
	public string Mode { get; set; }
	public string Branch { get; set; }
	public string AppVersion { get; set; }
}

/// <summary> Результат: id созданного контура — для открытия его на экране </summary>
public class HubServersProjectsContoursAddProcessResult {
	public long ContourId { get; set; }
}
