/*
 * Holds the id of a layer while the process is running.
 */
namespace ELTATIX.Sources.PROCESS
{
    public class HubLayersAddContext
    {
        public long LayerId { get; set; }
    }
}
