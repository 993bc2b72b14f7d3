/*
 * Builds a list of all layers, each annotated with the names of the projects that use it. Three
 * CRUD GetAll stages run in order (layers, project-layer links, projects), and each stores its
 * models in Context before handing on. PrepareData then joins all three in memory, and Success
 * returns the joined JArray. Nothing is filtered, so the output has one entry per layer returned
 * by the layers query, in that query's order. No stage here declares an error path.
 */
using CRUD.Core.Contract;
using CRUD.Models.Layer;
using CRUD.Models.Project;
using CRUD.Models.ProjectLayer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Schema;
using System.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    public class HubLayersGetAllInitObject
    {
    }

    public class HubLayersGetAllContext
    {
        /// <summary>
        /// Filled by LayersGetAll. PrepareData emits one view entry per element, copying Id, Name,
        /// Type, Repo and Description.
        /// </summary>
        public LayerEntity[] Layers { get; set; }
        /// <summary>
        /// Link rows pairing a ProjectId with a LayerId. PrepareData scans all of them once per
        /// layer to find which projects use it.
        /// </summary>
        public ProjectLayerEntity[] Links { get; set; }
        public ProjectEntity[] Projects { get; set; }
        /// <summary>
        /// Output of PrepareData and the only context field Success reads. Building it scans every
        /// link for each layer and every project for each matching link.
        /// </summary>
        public JArray View { get; set; }
    }

    public class HubLayersGetAllProcessResult
    {
        public JArray Layers { get; set; }
    }

    [Process("Hub.Layers.GetAll")]
    public class HubLayersGetAll : BaseTypedProcess<HubLayersGetAllInitObject, HubLayersGetAllContext, HubLayersGetAllProcessResult>, IProcessScript
    {
        public HubLayersGetAll(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer
        {
            get => "platform";
        }

        public StartDefinition Start() =>
            new StartDefinition("Start")
            {
                GetNextStage = () => LayersGetAll
            };

        public EndDefinition Failed() =>
            new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error)
            };

        public EndDefinition Success() =>
            new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubLayersGetAllProcessResult { Layers = Context.View })
            };

        /// <summary>
        /// Получение всех слоёв
        /// </summary>
        public CRUDGetAll<LayerEntity> LayersGetAll() =>
            new CRUDGetAll<LayerEntity>("Получаем слои")
            {
                GetData = stage => new CRUDGetAllRequest(),
                GetNextStage = result =>
                {
                    Context.Layers = result.Models;
                    return ProjectLayersGetAll;
                }
            };

        /// <summary>
        /// Получение всех связей проект-слой
        /// </summary>
        public CRUDGetAll<ProjectLayerEntity> ProjectLayersGetAll() =>
            new CRUDGetAll<ProjectLayerEntity>("Получаем связи проектов")
            {
                GetData = stage => new CRUDGetAllRequest(),
                GetNextStage = result =>
                {
                    Context.Links = result.Models;
                    return ProjectsGetAll;
                }
            };

        /// <summary>
        /// Получение всех проектов
        /// </summary>
        public CRUDGetAll<ProjectEntity> ProjectsGetAll() =>
            new CRUDGetAll<ProjectEntity>("Получаем проекты")
            {
                GetData = stage => new CRUDGetAllRequest(),
                GetNextStage = result =>
                {
                    Context.Projects = result.Models;
                    return PrepareData;
                }
            };

        /// <summary>
        /// Собираем вью слоёв с обратными ссылками (UsedBy).
        /// </summary>
        public TransformDefinition PrepareData() =>
            new TransformDefinition("Подготовка данных")
            {
                GetNextStage = () =>
                {
                    // For each layer, the nested query keeps the links whose LayerId equals the
                    // layer's Id and looks up each one's project name with First. Every such
                    // link's ProjectId must therefore match a loaded project, or First throws.
                    // Example: links (ProjectId 1, LayerId 5) and (ProjectId 2, LayerId 5), with
                    // projects 1 "Alpha" and 2 "Beta", give layer 5 UsedBy ["Alpha","Beta"]. A
                    // layer with no links gets an empty array. Names follow link order and repeat
                    // if a pair is linked twice.
                    Context.View = new JArray(from l in Context.Layers
                                              select new JObject
                                              {
                                                  ["Id"] = l.Id,
                                                  ["Name"] = l.Name,
                                                  ["Type"] = l.Type,
                                                  ["Repo"] = l.Repo,
                                                  ["Description"] = l.Description,
                                                  ["UsedBy"] = new JArray(from pl in Context.Links
                                                                          where pl.LayerId == l.Id
                                                                          select Context.Projects.First(p => p.Id == pl.ProjectId).Name)
                                              });
                    return Success;
                }
            };
    }
}
