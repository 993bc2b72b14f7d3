/*
 * Result shape: a Contour string and the JArray of items.
 */
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    public class HubTasksArtifactsGetProcessResult
    {
        public string Contour { get; set; }
        public JArray Items { get; set; }
    }
}
