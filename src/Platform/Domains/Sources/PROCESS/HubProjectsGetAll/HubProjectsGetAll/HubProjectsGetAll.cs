/*
 * Builds a JSON list of every project with the names of its layers, code repositories and servers.
 * Start hands control to a chain of seven get-all stages; each sends an empty request for one
 * entity type, stores the returned models on the shared Context and names the next stage.
 * PrepareData runs last, joins the three link lists to their lookup lists in memory, and hands
 * over to Success, which returns Context.View. PrepareData reads every Context list, so each fetch
 * stage must run before it.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Models.Project;
using CRUD.Models.Layer;
using CRUD.Models.ProjectLayer;
using CRUD.Models.Server;
using CRUD.Models.ServerProject;
using CRUD.Models.AdapterRepository;
using CRUD.Models.ProjectRepository;
using CRUD.Core.Contract;
using System.Linq;

namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Projects.GetAll")]
    public class HubProjectsGetAll : BaseTypedProcess<HubProjectsGetAllInitObject, HubProjectsGetAllContext, HubProjectsGetAllProcessResult>, IProcessScript
    {
        public HubProjectsGetAll(JToken initObject, JObject session) : base(initObject, session) { }
        public override string Layer => "platform";

        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start");
            // GetNextStage returns a factory rather than a stage, so the ProjectsGetAll stage is
            // only built when the process moves on to it.
            stage.GetNextStage = () => () => ProjectsGetAll();
            return stage;
        }

        public EndDefinition Failed()
        {
            var stage = new EndDefinition("Failed");
            // Error is not set in this class; FailedResult reports whatever value it holds when
            // this stage runs.
            stage.GetData = stage => FailedResult(Error);
            return stage;
        }

        public EndDefinition Success()
        {
            var stage = new EndDefinition("Success");
            // Context.View is only filled by PrepareData, which in this chain always runs before
            // Success.
            stage.GetData = stage => SuccessResult(new HubProjectsGetAllProcessResult
            {
                Projects = Context.View
            });
            return stage;
        }

        public CRUDGetAll<ProjectEntity> ProjectsGetAll()
        {
            var stage = new CRUDGetAll<ProjectEntity>("Получаем проекты");
            // A new request with no properties set; the same bare request is used by every fetch
            // stage below.
            stage.GetData = stage => new CRUDGetAllRequest();
            stage.GetNextStage = result =>
            {
                // Each fetch overwrites its Context list with result.Models instead of appending
                // to it.
                Context.Projects = result.Models;
                return () => LayersGetAll();
            };
            return stage;
        }

        public CRUDGetAll<LayerEntity> LayersGetAll()
        {
            var stage = new CRUDGetAll<LayerEntity>("Получаем слои");
            stage.GetData = stage => new CRUDGetAllRequest();
            stage.GetNextStage = result =>
            {
                Context.Layers = result.Models;
                return () => ProjectLayersGetAll();
            };
            return stage;
        }

        public CRUDGetAll<ProjectLayerEntity> ProjectLayersGetAll()
        {
            var stage = new CRUDGetAll<ProjectLayerEntity>("Получаем связи слоёв");
            stage.GetData = stage => new CRUDGetAllRequest();
            stage.GetNextStage = result =>
            {
                // LayerLinks rows pair a ProjectId with a LayerId; PrepareData uses them to find
                // each project's layer names.
                Context.LayerLinks = result.Models;
                return () => ServersGetAll();
            };
            return stage;
        }

        public CRUDGetAll<ServerEntity> ServersGetAll()
        {
            var stage = new CRUDGetAll<ServerEntity>("Получаем серверы");
            stage.GetData = stage => new CRUDGetAllRequest();
            stage.GetNextStage = result =>
            {
                Context.Servers = result.Models;
                return () => ServerProjectsGetAll();
            };
            return stage;
        }

        public CRUDGetAll<ServerProjectEntity> ServerProjectsGetAll()
        {
            var stage = new CRUDGetAll<ServerProjectEntity>("Получаем связи серверов");
            stage.GetData = stage => new CRUDGetAllRequest();
            stage.GetNextStage = result =>
            {
                Context.ServerLinks = result.Models;
                return () => RepositoriesGetAll();
            };
            return stage;
        }

        public CRUDGetAll<AdapterRepositoryEntity> RepositoriesGetAll()
        {
            var stage = new CRUDGetAll<AdapterRepositoryEntity>("Получаем репозитории кода");
            stage.GetData = stage => new CRUDGetAllRequest();
            stage.GetNextStage = result =>
            {
                Context.Repositories = result.Models;
                return () => ProjectRepositoriesGetAll();
            };
            return stage;
        }

        public CRUDGetAll<ProjectRepositoryEntity> ProjectRepositoriesGetAll()
        {
            var stage = new CRUDGetAll<ProjectRepositoryEntity>("Получаем связи репозиториев");
            stage.GetData = stage => new CRUDGetAllRequest();
            stage.GetNextStage = result =>
            {
                Context.RepositoryLinks = result.Models;
                // With projects, layers, servers, repositories and all three link lists now on
                // Context, the join can run.
                return () => PrepareData();
            };
            return stage;
        }

        public TransformDefinition PrepareData()
        {
            var stage = new TransformDefinition("Подготовка данных");
            stage.GetNextStage = () =>
            {
                // For each project, the matching link rows are mapped to names through the lookup
                // lists. Example: project 5 with layer links (5, 2) and (5, 3), and layers 2 "A"
                // and 3 "B", gets Layers ["A", "B"]. Names follow the order of the link list,
                // duplicate links repeat a name, and a project with no links gets an empty array.
                // First throws if a link points to an Id missing from its lookup list.
                Context.View = new JArray(Context.Projects.Select(p => new JObject
                {
                    ["Id"] = p.Id,
                    ["Name"] = p.Name,
                    ["Description"] = p.Description,
                    ["Layers"] = new JArray(Context.LayerLinks
                        .Where(pl => pl.ProjectId == p.Id)
                        .Select(pl => Context.Layers.First(l => l.Id == pl.LayerId).Name)),
                    ["Repositories"] = new JArray(Context.RepositoryLinks
                        .Where(pr => pr.ProjectId == p.Id)
                        .Select(pr => Context.Repositories.First(r => r.Id == pr.RepositoryId).Name)),
                    ["Servers"] = new JArray(Context.ServerLinks
                        .Where(sp => sp.ProjectId == p.Id)
                        .Select(sp => Context.Servers.First(s => s.Id == sp.ServerId).Name))
                }));
                // The View is complete before control moves to Success.
                return () => Success();
            };
            return stage;
        }
    }
}
