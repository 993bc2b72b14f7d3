using System.Net.Sockets;
using CRUD.Core.Services;
using CRUD.Models.Company;
using CRUD.Models.Contour;
using CRUD.Models.Node;
using CRUD.Models.Operation;
using CRUD.Models.Project;
using CRUD.Models.Role;
using CRUD.Core.Contract;
using CRUD.Core.Services.Contract;
using CRUD.Models.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProcessHandler.Core.Contract;
using ProcessHandler.Core.Services;
using SAL.Abstractions;
using SAL.Schema;
using ELTATIX.Common.Definitions.Access;
using ELTATIX.Common.Definitions.Authentication;
using ELTATIX.Common.Definitions.Commands;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using IProcessContext = ELTATIX.Common.Definitions.Process.IProcessContext;
using IProcessInitObject = ELTATIX.Common.Definitions.Process.IProcessInitObject;

namespace ELTATIX.Sources.PROCESS
{
	public class HubServersProjectsContoursSnapshotsRestoreInitObject
	{
        /// <summary>
        /// Снапшот, на который откатываем контур
        /// </summary>
		public long SnapshotId { get; set; }
		public JArray? Databases { get; set; }
    }
	public class HubServersProjectsContoursSnapshotsRestoreContext
	{
		/// <summary>
		/// Снапшот, который раскатываем
		/// </summary>
		public CRUD.Models.Snapshot.SnapshotEntity? Snapshot { get; set; }
		public CRUD.Models.Contour.ContourEntity? Contour { get; set; }
		public CRUD.Models.Server.ServerEntity? Server { get; set; }
		public CRUD.Models.Project.ProjectEntity? Project { get; set; }
		public string[]? Databases { get; set; }
		public long OperationId { get; set; }
		public string? LogFile { get; set; }
		public string? LogTail { get; set; }
    }
	public class HubServersProjectsContoursSnapshotsRestoreProcessResult
	{
        public long SnapshotId { get; set; }
		public long OperationId { get; set; }
    }
}
