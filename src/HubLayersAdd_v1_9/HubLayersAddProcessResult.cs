/*
 * Returns the id of the layer that was added.
 */
namespace ELTATIX.Sources.PROCESS
{
    public class HubLayersAddProcessResult
    {
        public long LayerId { get; set; }
    }
}
