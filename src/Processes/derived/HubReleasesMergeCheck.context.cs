/*
 * Declares the request, the shared stage state and the reply of the merge check. The context is
 * filled stage by stage, from the validated tasks through layers and repositories to the parsed
 * rows. The result repeats Base, Ok and Rows from it.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using CRUD.Models.Issue;
using CRUD.Models.Layer;
using CRUD.Models.AdapterRepository;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions;
using ELTATIX.Sources.MODEL;

namespace ELTATIX.Sources.PROCESS
{
        #region Init

public class HubReleasesMergeCheckInitObject : ProcessInitObject
{
	public long ProjectId { get; set; }

	/// <summary>
	/// Order is the merge order, and duplicate ids are kept.
	/// </summary>
	public long[] Tasks { get; set; }
}
        #endregion

        #region Context

public class HubReleasesMergeCheckContext : BaseProcessContext
{
	public IssueEntity[] Tasks { get; set; }

	public long[] LayerIds { get; set; }

	public LayerEntity[] Layers { get; set; }

	public string Base { get; set; }

	public string[] RepositoryNames { get; set; }

	public AdapterRepositoryEntity[] Repositories { get; set; }

	public List<MergeCheckRow> Rows { get; set; }

	/// <summary>
	/// Ok is false if any row has a status other than merged, uptodate or absent; an empty Rows
	/// list gives true.
	/// </summary>
	public bool Ok { get; set; }
}
        #endregion

        #region Result

public class HubReleasesMergeCheckProcessResult
{
	public string Base { get; set; }

	public bool Ok { get; set; }

	public List<MergeCheckRow> Rows { get; set; }
}
        #endregion
}
