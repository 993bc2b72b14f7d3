/*
 * Plain data holders for one issue: an input carrying its id, a context holding the issue, branch,
 * layers, repositories, commits and changes, and a result returning just the commits and changes.
 */
using CRUD.Models.AdapterRepository;
using CRUD.Models.Issue;
using CRUD.Models.Layer;
using Newtonsoft.Json.Linq;


namespace ELTATIX.Sources.PROCESS
{
    public class HubCommonTasksChangesGetInitObject
    {
        public long IssueId { get; set; }
    }

    public class HubCommonTasksChangesGetContext
    {
        public IssueEntity Issue { get; set; }
        public string BaseBranch { get; set; }
        public long[] LayerIds { get; set; }
        public LayerEntity[] Layers { get; set; }
        public AdapterRepositoryEntity[] Repositories { get; set; }
        /// <summary>
        /// Commits and Changes are untyped Newtonsoft JSON arrays, so no element shape is enforced
        /// here.
        /// </summary>
        public JArray Commits { get; set; }
        public JArray Changes { get; set; }
    }

    public class HubCommonTasksChangesGetProcessResult
    {
        public JArray Commits { get; set; }
        public JArray Changes { get; set; }
    }
}
