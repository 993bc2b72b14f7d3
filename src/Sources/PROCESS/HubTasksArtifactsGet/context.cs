/*
 * Holds mutable state for one artifacts lookup: the input ids, plus the project, contour and
 * server entities and the JSON items, all settable.
 */
using Newtonsoft.Json.Linq;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;

namespace ELTATIX.Sources.PROCESS
{
    public class HubTasksArtifactsGetContext
    {

        /// <summary>Resolved project id (from issue.ProjectId or direct).</summary>
        public long ProjectId { get; set; }

        /// <summary>Optional contour filter.</summary>
        public long? ContourId { get; set; }

        /// <summary>
        /// Like the other reference properties here, this stays null until some step assigns it.
        /// </summary>
        public ProjectEntity Project { get; set; }

        public ContourEntity Contour { get; set; }

        public ServerEntity Server { get; set; }

        public JArray Items { get; set; }

    }
}
