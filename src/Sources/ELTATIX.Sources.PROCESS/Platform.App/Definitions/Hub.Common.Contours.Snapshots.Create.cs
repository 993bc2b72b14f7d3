using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;
using CRUD.Models.ServerOperation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using System.ComponentModel;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
	// Снимок контура: данные процесса создания снимка с журналом в таблицу операций.
	public class HubCommonContoursSnapshotsCreateInitObject
	{
		//Id контура
		public long ContourId { get; set; }
		
		//Снимаемые базы контура — массив имён БД
		public JArray Databases { get; set; }
		
		//Вид снимка
		public string Kind { get; set; }
	}
	
	/// <summary>
	/// Databases here is a plain array of names, unlike the JArray in the init object.
	/// </summary>
	public class HubCommonContoursSnapshotsCreateContext
	{
		// Контур
		public ContourEntity Contour { get; set; }
		
		//Сервер контура
		public ServerEntity Server { get; set; }
		
		//Проект контура
		public ProjectEntity Project { get; set; }
		
		//Имена снимаемых БД
		public string[] Databases { get; set; }
		
		//Имя снимка
		public string SnapshotName { get; set; }
		
		//Id записи снимка
		public long SnapshotId { get; set; }
		
		//Id журнальной записи операции
		public long OperationId { get; set; }
		
		//Размер снимка, байт
		public long SizeBytes { get; set; }
		
		//Лог агента и его хвост — для журнала и ответа
		public string LogFile { get; set; }
		public string LogTail { get; set; }
	}
	
	/// <summary>
	/// OperationId points to the journal row that holds this snapshot's log.
	/// </summary>
	public class HubCommonContoursSnapshotsCreateProcessResult
	{
		public long SnapshotId { get; set; }
		public string SnapshotName { get; set; }
		public long SizeBytes { get; set; }
		public long OperationId { get; set; }
	}
	
	/// <summary>
	/// The code string is the same as in the service-update process, so callers can handle both
	/// alike.
	/// </summary>
	public class HubCommonContoursSnapshotsCreateErrors
	{
		[Description("Контура нет — снесён или ссылка устарела")]
		public const string ContourNotFound = "ContourNotFound";
	}
}
