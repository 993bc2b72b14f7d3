/*
 * Input for branch creation: an issue id, layer entities, and repositories given as plain strings
 * rather than entities.
 */
namespace ELTATIX.Sources.PROCESS;

using ELTATIX.Common;

using SAL.Schema;

using CRUD.Models.Issue;

using CRUD.Models.Layer;

public class HubCommonTasksBranchesCreateInitObject
{
	public long IssueId { get; set; }

	public LayerEntity[] Layers { get; set; }

	public string[] Repositories { get; set; }
}
