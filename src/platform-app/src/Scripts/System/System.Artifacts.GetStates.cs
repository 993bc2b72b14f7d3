/*
 * Data shapes for the System.Artifacts.GetStates process: an init object with project, category
 * and search strings, a context holding arrays of artifacts, PhConfigs and projects, and an empty
 * result type.
 */
using Newtonsoft.Json.Linq;


using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemArtifactsGetStatesInitObject
    {
        public string Project { get; set; }
        public string Category { get; set; }
        public string Search { get; set; }
    }
    public class SystemArtifactsGetStatesContext
    {
        public JArray Artifacts { get; set; }
        public JArray PhConfigs { get; set; }
        public JArray Projects { get; set; }
    }
    public class SystemArtifactsGetStatesProcessResult
    {

    }
}
