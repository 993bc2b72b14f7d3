/*
 * Input, context and result types for snapshot creation. The input gives the contour, a JSON array
 * of database names and a kind. The context carries the created snapshot's id, name, size and
 * operation id into a result of the same shape.
 */
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
	public class HubServersProjectsContoursSnapshotsCreateInitObject
	{
		/// <summary>
		/// Id контура
		/// </summary>
		public long ContourId { get; set; }
		/// <summary>
		/// Снимаемые базы контура — массив имён БД
		/// </summary>
		public JArray Databases { get; set; }
		/// <summary>
		/// Вид снимка
		/// </summary>
		public string Kind { get; set; }
	}
	public class HubServersProjectsContoursSnapshotsCreateContext
	{
		public long SnapshotId { get; set; }
		public string SnapshotName { get; set; }
		public long SizeBytes { get; set; }
		public long OperationId { get; set; }
	}
	public class HubServersProjectsContoursSnapshotsCreateProcessResult
	{
		public long SnapshotId { get; set; }
		public string SnapshotName { get; set; }
		public long SizeBytes { get; set; }
		public long OperationId { get; set; }
	}
}
