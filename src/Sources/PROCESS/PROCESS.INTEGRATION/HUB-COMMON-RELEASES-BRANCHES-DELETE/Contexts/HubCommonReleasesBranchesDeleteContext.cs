/*
 * Mutable state holder with public setters and no logic of its own; both entity arrays start
 * empty, while the other properties stay null until assigned.
 */
using CRUD.Models.AdapterRepository;
using CRUD.Models.Layer;
using CRUD.Models.Project;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Контекст процесса HubCommonReleasesBranchesDeleteProcess.
    /// </summary>
    public class HubCommonReleasesBranchesDeleteContext
    {
        public ProjectEntity Project { get; set; }

        public long[] LayerIds { get; set; }

        /// <summary>
        /// Starts as an empty array so it can be enumerated before being filled, though a setter
        /// can still assign null.
        /// </summary>
        public LayerEntity[] Layers { get; set; } = new LayerEntity[0];

        public AdapterRepositoryEntity[] Repositories { get; set; } = new AdapterRepositoryEntity[0];

        public JArray Deleted { get; set; }
    }
}
