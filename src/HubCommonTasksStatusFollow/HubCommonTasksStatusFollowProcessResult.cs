/*
 * Returns the ids of the parts loaded for the status update.
 */
namespace ELTATIX.Sources.PROCESS
{
    public class HubCommonTasksStatusFollowProcessResult
    {
        public long[] Parts { get; set; }
    }
}
