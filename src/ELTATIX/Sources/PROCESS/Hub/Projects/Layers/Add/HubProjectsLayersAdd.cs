/*
 * Links a layer to a project by running a chain of CRUD stages, each returning the next stage or
 * routing to Failed after setting Error. The chain first checks that the project exists, that the
 * pair is not already linked and that the layer exists. A layer whose Type is "multiple" is linked
 * straight away. Any other layer must have no links at all, and the project must not already hold
 * a layer of Type "unique". Stages share state through Context: the loaded layer, the project's
 * layer ids, and the new link id that Success reports.
 */
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.Layer;
using CRUD.Models.Project;
using CRUD.Models.ProjectLayer;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Projects.Layers.Add")]
    public class HubProjectsLayersAdd : BaseTypedProcess<HubProjectsLayersAddInitObject,
        HubProjectsLayersAddContext, HubProjectsLayersAddProcessResult>, IProcessScript
    {
        public HubProjectsLayersAdd(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        /// <summary>
        /// Project lookup is the first stage, so every later check runs only after the project has
        /// been found.
        /// </summary>
        public StartDefinition Start()
        {
            return new StartDefinition("Start")
            {
                GetNextStage = () => ProjectGet,
            };
        }

        public EndDefinition Failed()
        {
            // Reports whatever Error the stage that routed here set most recently.
            return new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error),
            };
        }

        public EndDefinition Success()
        {
            // Context.ProjectLayerId is set only in LinkAdd, and LinkAdd is the only stage that
            // routes here.
            return new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubProjectsLayersAddProcessResult
                {
                    ProjectLayerId = Context.ProjectLayerId,
                }),
            };
        }

        #region CRUD

        public CRUDGet<ProjectEntity> ProjectGet()
        {
            return new CRUDGet<ProjectEntity>("Получаем проект")
            {
                GetData = stage => new CRUDGetRequest
                {
                    Id = InitObject.ProjectId,
                },
                GetNextStage = result => LinkGet,
                GetNextErrorStage = () =>
                {
                    // Only EntityNotFound is rewritten as ProjectNotFound; any other error code
                    // makes this callback return null.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SALError.Create(code: "ProjectNotFound", $"Проекта #{InitObject.ProjectId} нет");
                        return Failed;
                    }

                    return null;
                }
            };
        }

        /// <summary>
        /// The duplicate-pair check runs before the layer is loaded, so an existing pair fails with
        /// LinkAlreadyExists even if the layer id would also fail a later rule.
        /// </summary>
        public CRUDQuerySingle<ProjectLayerEntity> LinkGet()
        {
            return new CRUDQuerySingle<ProjectLayerEntity>("Получаем существующую связь")
            {
                GetData = stage => new CRUDQuerySingleRequest
                {
                    Filter = QB.Filter("And",
                        QB.Condition(type: "long", id: "ProjectId", expr: "Equal", value: InitObject.ProjectId),
                        QB.Condition(type: "long", id: "LayerId", expr: "Equal", value: InitObject.LayerId)),
                    Default = true,
                },
                GetNextStage = result =>
                {
                    // A null Model is read as meaning no link exists for this project and layer
                    // pair.
                    if (result.Model != null)
                    {
                        Error = SALError.Create(code: "LinkAlreadyExists", "Слой уже подключён к проекту");
                        return Failed;
                    }

                    return LayerGet;
                }
            };
        }

        public CRUDGet<LayerEntity> LayerGet()
        {
            return new CRUDGet<LayerEntity>("Получаем слой")
            {
                GetData = stage => new CRUDGetRequest
                {
                    Id = InitObject.LayerId,
                },
                GetNextStage = result =>
                {
                    // The loaded layer is kept in Context so its Type can decide which branch
                    // follows.
                    Context.Layer = result.Model;

                    // Only the exact value "multiple" skips the uniqueness checks. Every other
                    // Type value, including null, takes the unique-layer route.
                    if (Context.Layer.Type == "multiple")
                        return LinkAdd;

                    return UniqueLayerLinksGet;
                },
                GetNextErrorStage = () =>
                {
                    // As in ProjectGet, only EntityNotFound becomes a specific error
                    // (LayerNotFound); other codes make this callback return null.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SALError.Create(code: "LayerNotFound", $"Слоя #{InitObject.LayerId} нет");
                        return Failed;
                    }

                    return null;
                }
            };
        }

        public CRUDAdd<ProjectLayerEntity> LinkAdd()
        {
            return new CRUDAdd<ProjectLayerEntity>("Добавляем связь")
            {
                GetData = stage => new ProjectLayerEntity
                {
                    ProjectId = InitObject.ProjectId,
                    LayerId = InitObject.LayerId,
                },
                GetNextStage = result =>
                {
                    // Stores the id of the new link for Success to return.
                    Context.ProjectLayerId = result.Model.Id;
                    return Success;
                },
            };
        }

        /// <summary>
        /// Limit 1 is enough here because finding any existing link for this layer, in any project,
        /// blocks the add.
        /// </summary>
        public CRUDQuery<ProjectLayerEntity> UniqueLayerLinksGet()
        {
            return new CRUDQuery<ProjectLayerEntity>("Получаем привязки unique-слоя")
            {
                GetData = stage => new CRUDQueryRequest
                {
                    Filter = QB.Filter("And",
                        QB.Condition(type: "long", id: "LayerId", expr: "Equal", value: InitObject.LayerId)),
                    Limit = 1,
                },
                GetNextStage = result =>
                {
                    // The pair itself was already ruled out in LinkGet, so any row found here
                    // belongs to another project.
                    if (result.Models.Length != 0)
                    {
                        Error = SALError.Create(code: "UniqueLayerAttached",
                            "Unique-слой уже принадлежит другому проекту");
                        return Failed;
                    }

                    return ProjectLinksGet;
                }
            };
        }

        /// <summary>
        /// At most 1000 of the project's links are read. Layers beyond that number are not checked
        /// for the unique rule.
        /// </summary>
        public CRUDQuery<ProjectLayerEntity> ProjectLinksGet()
        {
            return new CRUDQuery<ProjectLayerEntity>("Получаем слои проекта")
            {
                GetData = stage => new CRUDQueryRequest
                {
                    Filter = QB.Filter("And",
                        QB.Condition(type: "long", id: "ProjectId", expr: "Equal", value: InitObject.ProjectId)),
                    Limit = 1000,
                },
                GetNextStage = result =>
                {
                    Context.ProjectLayerIds = result.Models.Select(l => l.LayerId).ToArray();

                    // A project with no links cannot already hold a unique layer, so the layer
                    // query is skipped.
                    if (Context.ProjectLayerIds.Length == 0)
                        return LinkAdd;

                    return ProjectLayersGetList;
                }
            };
        }

        /// <summary>
        /// Depends on ProjectLinksGet having filled Context.ProjectLayerIds first. Example: project
        /// 3 is linked to layers 2 and 5, so the ids are [2,5]. If layer 5 has Type "unique", this
        /// query returns it and the add fails.
        /// </summary>
        public CRUDQueryFirst<LayerEntity> ProjectLayersGetList()
        {
            return new CRUDQueryFirst<LayerEntity>("Есть ли у проекта unique-слой")
            {
                GetData = stage => new CRUDQueryFirstRequest
                {
                    Filter = QB.Filter("And",
                        QB.Condition(type: "long[]", id: "Id", expr: "In", value: Context.ProjectLayerIds),
                        QB.Condition(type: "string", id: "Type", expr: "Equal", value: "unique")),
                    Default = true,
                },
                GetNextStage = result =>
                {
                    // A non-null Model means the project already has a unique layer, so a second
                    // one is refused.
                    if (result.Model != null)
                    {
                        Error = SALError.Create(code: "SecondUniqueLayer", "У проекта уже есть unique-слой");
                        return Failed;
                    }

                    return LinkAdd;
                }
            };
        }

        #endregion
    }
}
