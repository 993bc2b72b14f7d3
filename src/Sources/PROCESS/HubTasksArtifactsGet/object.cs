using Newtonsoft.Json.Linq;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Вход: одно из — IssueId (подтянет ProjectId из задачи) или ProjectId (берём сразу).
    /// </summary>
    public class HubTasksArtifactsGetInitObject
    {
        /// <summary>
        /// Both are nullable so the caller can pass just one of them.
        /// </summary>
        public long? IssueId { get; set; }
        public long? ProjectId { get; set; }

    }
}
