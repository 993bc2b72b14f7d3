/*
 * Mutable state for creating branches for one issue: the issue, its dependency links and dependent
 * issues, repository entities, project repository ids, StackOn ids, script arguments and Created
 * strings.
 */
namespace ELTATIX.Sources.PROCESS;

using ELTATIX.Common;

using SAL.Schema;

using CRUD.Models.Issue;

using CRUD.Models.IssueLink;

using CRUD.Models.AdapterRepository;

public class HubCommonTasksBranchesCreateContext
{
	public IssueEntity Issue { get; set; }

	public IssueLinkEntity[] DependsOnLinks { get; set; }

	public IssueEntity[] DependsOn { get; set; }

	public AdapterRepositoryEntity[] Repositories { get; set; }

	public long[] ProjectRepositoryIds { get; set; }

	public long[] StackOn { get; set; }

	public string[] ScriptArgs { get; set; }

	public string[] Created { get; set; }
}
