/*
 * Output of the branch-delete process: a name plus a Newtonsoft JArray of branches, with no logic.
 */
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Результат процесса HubCommonReleasesBranchesDeleteProcess.
    /// </summary>
    public class HubCommonReleasesBranchesDeleteProcessResult
    {
        public string Name { get; set; }

        public JArray Branches { get; set; }
    }
}
