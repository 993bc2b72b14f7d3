using Newtonsoft.Json.Linq;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;
using ELTATIX.Common.Contracts;
using ELTATIX.Common.Server.Helpers;
using ELTATIX.Common.Server.ServerObjects;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Вход: одно из — IssueId (подтянет ProjectId из задачи) или ProjectId (берём сразу).
    /// </summary>
    public class HubTasksArtifactsGetInitObject
    {
        public long? IssueId { get; set; }
        public long? ProjectId { get; set; }

    }
}
