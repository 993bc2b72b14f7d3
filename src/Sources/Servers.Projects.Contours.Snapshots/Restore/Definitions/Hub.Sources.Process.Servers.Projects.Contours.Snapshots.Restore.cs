/*
 * Declares the data shapes for restoring a contour from a snapshot. The init object names the
 * snapshot and may carry a JSON array of databases. The context holds the loaded snapshot,
 * contour, server and project, along with database names, an operation id and log fields. The
 * result returns the snapshot and operation ids.
 */
using System.Net.Sockets;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Core.Contract;
using CRUD.Models.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
	public class HubServersProjectsContoursSnapshotsRestoreInitObject
	{
        /// <summary>
        /// Снапшот, на который откатываем контур
        /// </summary>
		public long SnapshotId { get; set; }
		/// <summary>
		/// Nullable, so a restore request may leave out the database list.
		/// </summary>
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
		/// <summary>
		/// Kept as a plain string array, unlike the JArray accepted in the init object.
		/// </summary>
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
