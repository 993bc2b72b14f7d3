/*
 * Plain data shapes for adding issue history: an input with an issue id, kind, history entries and
 * a comment; a context holding rows; and a result with a group id and count.
 */
using CRUD.Models.IssueHistory;

namespace ELTATIX.Sources.PROCESS
{
    public class HubTasksHistoryAddInitObject
    {
        public long IssueId { get; set; }
        public string Kind { get; set; }
        public IssueHistoryEntity[] Entries { get; set; }
        public string Comment { get; set; }
    }

    public class HubTasksHistoryAddContext
    {
        public IssueHistoryEntity[] Rows { get; set; }
    }

    public class HubTasksHistoryAddProcessResult
    {
        public string GroupId { get; set; }
        public int Count { get; set; }
    }
}
