/*
 * Lists the projects linked to one server as a JSON view by running a fixed chain of stages that
 * share the Context object. LinksQuery loads the server's link rows, ProjectsGetList loads their
 * projects, ContoursQuery loads the server's contours, and PrepareData joins them into View, which
 * Success returns as Projects. With no links the chain jumps straight to Success with an empty
 * view and skips the other queries.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using CRUD.Core.Contract;
using CRUD.Models.Project;
using CRUD.Models.ServerProject;
using CRUD.Models.Contour;
using System.Linq;

namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsQueryInitObject
    {
        public long ServerId { get; set; }
    }

    public class HubServersProjectsQueryContext
    {
        public ServerProjectEntity[] Links { get; set; }
        public ProjectEntity[] Projects { get; set; }
        public ContourEntity[] Contours { get; set; }
        /// <summary>
        /// Set only by PrepareData or by the empty-links shortcut; Success reads it.
        /// </summary>
        public JArray View { get; set; }
    }

    public class HubServersProjectsQueryProcessResult
    {
        public JArray Projects { get; set; }
    }

    [Process("Hub.Servers.Projects.Query")]
    public class HubServersProjectsQuery : BaseTypedProcess<HubServersProjectsQueryInitObject, HubServersProjectsQueryContext, HubServersProjectsQueryProcessResult>, IProcessScript
    {
        public HubServersProjectsQuery(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            StartDefinition s = new StartDefinition("Start");
            s.GetNextStage = () => LinksQuery;
            return s;
        }

        public EndDefinition Failed()
        {
            EndDefinition s = new EndDefinition("Failed");
            s.GetData = stage => FailedResult(Error);
            return s;
        }

        public EndDefinition Success()
        {
            EndDefinition s = new EndDefinition("Success");
            s.GetData = stage => SuccessResult(new HubServersProjectsQueryProcessResult
            {
                Projects = Context.View,
            });
            return s;
        }

        public CRUDQuery<ServerProjectEntity> LinksQuery()
        {
            CRUDQuery<ServerProjectEntity> s = new CRUDQuery<ServerProjectEntity>("Получаем проекты сервера");
            s.GetData = stage => new CRUDQueryRequest
            {
                Filter = QB.Filter("And",
                    QB.Condition("long", nameof(ServerProjectEntity.ServerId), "Equal", InitObject.ServerId)
                ),
                Limit = 1000
            };
            s.GetNextStage = result =>
            {
                Context.Links = result.Models;
                // An empty link list would leave ProjectsGetList with no Ids, so the view is set
                // to an empty array and the flow ends here.
                if (Context.Links.Length == 0)
                {
                    Context.View = new JArray();
                    return () => Success;
                }
                return () => ProjectsGetList;
            };
            return s;
        }

        public CRUDGetList<ProjectEntity> ProjectsGetList()
        {
            CRUDGetList<ProjectEntity> s = new CRUDGetList<ProjectEntity>("Получаем проекты");
            s.GetData = stage => new CRUDGetListRequest
            {
                Ids = Context.Links.Select(l => (object)l.ProjectId).Distinct().ToArray()
            };
            s.GetNextStage = result =>
            {
                Context.Projects = result.Models;
                return () => ContoursQuery;
            };
            return s;
        }

        public CRUDQuery<ContourEntity> ContoursQuery()
        {
            // Contours are fetched by server, not by project, so PrepareData counts only the
            // contours of this server.
            CRUDQuery<ContourEntity> s = new CRUDQuery<ContourEntity>("Получаем контуры сервера");
            s.GetData = stage => new CRUDQueryRequest
            {
                Filter = QB.Filter("And",
                    QB.Condition("long", nameof(ContourEntity.ServerId), "Equal", InitObject.ServerId)
                ),
                Limit = 1000
            };
            s.GetNextStage = result =>
            {
                Context.Contours = result.Models;
                return () => PrepareData;
            };
            return s;
        }

        public TransformDefinition PrepareData()
        {
            TransformDefinition s = new TransformDefinition("Подготовка данных");
            s.GetNextStage = () =>
            {
                // One entry per link whose project came back, in link order. Example: links A→5
                // and B→7, a project returned only for 5, contours on this server with ProjectId
                // 5, 5 and 9 → a single entry with Id A, ProjectId 5 and Contours 2. Two links to
                // the same project produce two entries.
                Context.View = new JArray(Context.Links
                    .Where(l => Context.Projects.Any(p => p.Id == l.ProjectId))
                    .Select(l =>
                    {
                        // First cannot fail here because the Where above kept only links with a
                        // matching project.
                        var project = Context.Projects.First(p => p.Id == l.ProjectId);
                        return new JObject()
                        {
                            ["Id"] = l.Id,
                            ["ProjectId"] = project.Id,
                            ["Name"] = project.Name,
                            ["Description"] = project.Description,
                            ["Contours"] = Context.Contours.Count(c => c.ProjectId == project.Id),
                        };
                    }));
                return () => Success;
            };
            return s;
        }
    }
}
