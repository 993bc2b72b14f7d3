/*
 * Carries the input for propagating an issue's status change, with an optional release and
 * comment, to its parts.
 */
namespace ELTATIX.Sources.PROCESS
{
    public class HubCommonTasksStatusFollowInitObject
    {
        public long IssueId { get; set; }
        public string OldStatus { get; set; }
        public string Status { get; set; }
        public long? ReleaseId { get; set; }
        public string Comment { get; set; }
    }
}
