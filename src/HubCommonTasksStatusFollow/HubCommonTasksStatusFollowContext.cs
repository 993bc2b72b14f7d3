/*
 * Holds the state shared between stages while the parts of a task are found and updated.
 */
using CRUD.Models.Issue;

namespace ELTATIX.Sources.PROCESS
{
    public class HubCommonTasksStatusFollowContext
    {
        public long[] PartIds { get; set; }
        public IssueEntity[] Parts { get; set; }
        public IssueEntity[] PartQueue { get; set; }
        public IssueEntity Part { get; set; }
    }
}
