/*
 * Looks up a project and one of its contours, then asks the contour's server agent for artifact
 * states and returns them as a flat list. The stages form a chain: Start, optionally IssueGet,
 * ProjectGet, then ContourGet or DevContourGet, ContourCheck, ServerGet, ArtifactsGet, Success.
 * Each stage reads what earlier stages left in Context, so the order matters: ServerGet needs
 * Context.Contour and ArtifactsGet needs Context.Server and Context.Project. Not-found errors for
 * the issue or the project end in Failed with a remapped error. A missing or non-running contour
 * still ends in Success, with an empty list.
 */
using Autofac;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using CRUD.Models.Project;
using CRUD.Models.Contour;
using CRUD.Models.Server;
using CRUD.Models.Issue;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;
using ELTATIX.Script.Helpers;
using System.Linq;

namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Tasks.Artifacts.Get")]
    public class HubTasksArtifactsGet : BaseTypedProcess<HubTasksArtifactsGetInitObject, HubTasksArtifactsGetContext, HubTasksArtifactsGetProcessResult>, IProcessScript
    {
        #region CRUD SCHEMA
        #endregion
        public HubTasksArtifactsGet(JToken initObject, JObject session) : base(initObject, session)
        { }

        public override string Layer => "platform";

        public StartDefinition Start() =>
            new StartDefinition("Start")
            {
                GetNextStage = () =>
                {
                    // When an IssueId is given it wins over ProjectId, and the project and contour
                    // ids are taken from the issue.
                    if (InitObject.IssueId.HasValue)
                        return IssueGet;

                    return ProjectGet;
                }
            };

        public EndDefinition Failed() =>
            new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error),
            };

        public EndDefinition Success() =>
            new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubTasksArtifactsGetProcessResult
                {
                    Contour = Context.Contour == null ? null : Context.Project.Name + "/" + Context.Contour.Name,
                    Items = Context.Items
                }),
            };

        public CRUDGet<IssueEntity> IssueGet() =>
            new CRUDGet<IssueEntity>("Получаем задачу")
            {
                GetData = stage => new CRUDGetRequest
                {
                    Id = InitObject.IssueId,
                },
                GetNextStage = result =>
                {
                    var Issue = result.Model;
                    Context.ProjectId = Issue.ProjectId;
                    Context.ContourId = Issue.ContourId;

                    return ProjectGet;
                },
                GetNextErrorStage = () =>
                {
                    // Only EntityNotFound is remapped to TaskNotFound; any other error code gets
                    // no next stage and Error is left as it was.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SALError.Create("TaskNotFound", $"Задачи #{InitObject.IssueId} нет");

                        return Failed;
                    }

                    return null;
                }
            };

        public CRUDGet<ProjectEntity> ProjectGet() =>
            new CRUDGet<ProjectEntity>("Получаем проект")
            {
                GetData = stage => new CRUDGetRequest
                {
                    Id = InitObject.IssueId == null ? InitObject.ProjectId.Value : Context.ProjectId,
                },
                GetNextStage = result =>
                {
                    Context.Project = result.Model;
                    // The list starts empty at this point, so every path that reaches Success
                    // without ArtifactsGet returns an empty array rather than null.
                    Context.Items = new JArray();

                    if (Context.ContourId.HasValue)
                        return ContourGet;

                    return DevContourGet;
                },
                GetNextErrorStage = () =>
                {
                    if (Error.Code == "EntityNotFound")
                    {
                        // When the project id came from an issue, a missing project is not
                        // remapped and falls through to the null next stage.
                        if (InitObject.IssueId == null)
                        {
                            Error = SALError.Create("ProjectNotFound", $"Проекта #{InitObject.ProjectId} нет");

                            return Failed;
                        }
                    }

                    return null;
                }
            };

        public CRUDGet<ContourEntity> ContourGet() =>
            new CRUDGet<ContourEntity>("Получаем контур задачи")
            {
                GetData = stage => new CRUDGetRequest()
                {
                    Id = Context.ContourId,
                },
                GetNextStage = result =>
                {
                    Context.Contour = result.Model;
                    return ContourCheck;
                },
                GetNextErrorStage = () =>
                {
                    // A missing issue contour is not fatal: Error is cleared and the project's dev
                    // contour is tried instead.
                    if (Error.Code != "EntityNotFound")
                        return null;

                    Error = null;

                    return DevContourGet;
                }
            };

        public TransformDefinition ContourCheck() =>
            new TransformDefinition("Есть ли откуда читать")
            {
                GetNextStage = () =>
                {
                    // Contour is null when the earlier lookup gave no model. Only a contour whose
                    // status is exactly "running" is queried for artifacts.
                    if (Context.Contour == null || Context.Contour.Status != "running")
                    {
                        // Clearing Contour makes Success report a null label alongside the empty
                        // Items.
                        Context.Contour = null;

                        return Success;
                    }

                    return ServerGet;
                }
            };

        public CRUDGet<ServerEntity> ServerGet() =>
            new CRUDGet<ServerEntity>("Получаем сервер")
            {
                GetData = stage => new CRUDGetRequest()
                {
                    Id = Context.Contour.ServerId,
                },
                GetNextStage = result =>
                {
                    Context.Server = result.Model;
                    return ArtifactsGet;
                }
            };

        public CommandDefinition ArtifactsGet() =>
            new CommandDefinition("Артефакты контура", "Server.Contour.Execute")
            {
                GetData = stage =>
                {
                    // The command is routed to the server agent whose name matches the contour's
                    // server.
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = Context.Server.Name;

                    return new
                    {
                        ContourName = Context.Project.Name + "-" + Context.Contour.Name,
                        HandlerName = "System.Artifacts.GetStates",
                        Inputs = new
                        {
                        },
                        Retention = "00:01:00"
                    };
                },
                GetNextStage = () =>
                {
                    // Items from every entry under Response.Projects are flattened into one array,
                    // keeping only six fields of each item. For example, two projects with 3 and 2
                    // items give 5 objects.
                    Context.Items = new JArray(Result["Response"]["Projects"].SelectMany(project => project["Items"])
                        .Select(item => new JObject
                        {
                            { "Project", item["Project"] },
                            { "Category", item["Category"] },
                            { "Name", item["Name"] },
                            { "Layer", item["Layer"] },
                            { "ProcessName", item["ProcessName"] },
                            { "Fph", item["Fph"] },
                        }));

                    return Success;
                }
            };

        public CRUDQueryFirst<ContourEntity> DevContourGet() =>
            new CRUDQueryFirst<ContourEntity>("Получаем dev-контур проекта")
            {
                GetData = stage => new CRUDQueryFirstRequest
                {
                    Filter = QB.Filter("And",
                        QB.Condition("long", "ProjectId", "Equal", Context.Project.Id),
                        QB.Condition("string", "Mode", "Equal", "dynamic"),
                        QB.Condition("string", "Branch", "Equal", "dev")
                    ),
                    OrderBy = new OrderBy
                    {
                        Name = "Id",
                        Desc = false
                    },
                    Default = true
                },
                GetNextStage = result =>
                {
                    Context.Contour = result.Model;
                    return ContourCheck;
                },
            };
    }
}
