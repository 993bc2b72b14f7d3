/*
 * Declares the context and error codes for issuing a certificate for a contour. The context holds
 * the operation id and the log file name.
 */
using System.ComponentModel;
using CRUD.Core.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

/// <summary> Контекст: id операции и лог-файл — для UI </summary>
public class HubServersProjectsContoursCertContext {
	/// <summary>
	/// Has the same name and type as OperationId in HubServersProjectsContoursCertProcessResult.
	/// </summary>
	public long OperationId { get; set; }
	/// <summary>
	/// Matches LogName in the process result class, so the value can be copied across directly.
	/// </summary>
	public string LogName { get; set; }
}

/// <summary> Коды ошибок </summary>
public class HubServersProjectsContoursCertErrors {
	[Description ("Контура нет — снесён или ссылка устарела")]
	public const string ContourNotFound = "ContourNotFound";
	[Description ("Сертификат не выпущен (DNS Beget или Let's Encrypt) — контур работает на прежнем, повтор кнопкой Certificate")]
	public const string CertIssueFailed = "CertIssueFailed";
}
