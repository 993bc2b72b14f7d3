/*
 * Starting input for the branch-delete process: a numeric project id, a name, and layers and code
 * repositories given as string arrays.
 */
namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Стартовый параметр процесса HubCommonReleasesBranchesDeleteProcess.
    /// </summary>
    public class HubCommonReleasesBranchesDeleteInitObject
    {
        public long ProjectId { get; set; }

        public string Name { get; set; }

        public string[] Layers { get; set; }

        public string[] CodeRepositories { get; set; }
    }
}
