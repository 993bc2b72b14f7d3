/*
 * Fetches the repository and draft copies of one artifact for a task by walking a chain of stages:
 * the task, then its contour, the contour's project and server, then a query run through that
 * server's agent inside the contour, and finally a transform that picks the rows. Each stage
 * stores its loaded entity on Context and returns the next stage method, so later stages depend on
 * earlier ones. The contour id comes from the issue, and the project and server ids come from the
 * contour. Expected failures set Error to a specific code and route to Failed.
 */
using System.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using Helpers = ELTATIX.Script.Helpers;
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Issue;
using CRUD.Models.IssueLink;
using CRUD.Models.Project;
using CRUD.Models.Server;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Tasks.Drafts.Get")]
    public class HubTasksDraftsGet : BaseTypedProcess<HubTasksDraftsGetInitObject, HubTasksDraftsGetContext, HubTasksDraftsGetProcessResult>, IProcessScript
    {
        public HubTasksDraftsGet(JToken initObject, JObject session) : base(initObject, session)
        {

        }

        public override string Layer => "platform";

        public override JournalMode Journal => JournalMode.BothOnError;

        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start")
            {
                GetNextStage = () => IssueGet
            };
            return stage;
        }

        public EndDefinition Failed()
        {
            var stage = new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error)
            };
            return stage;
        }

        public EndDefinition Success()
        {
            var stage = new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubTasksDraftsGetProcessResult()
                {
                    Contour = $"{Context.Project.Name}/{Context.Contour.Name}",
                    Git = Context.Git,
                    Draft = Context.Draft
                })
            };
            return stage;
        }

        public CRUDGet<IssueEntity> IssueGet()
        {
            var stage = new CRUDGet<IssueEntity>("Получаем задачу")
            {
                GetData = stage => new CRUDGetRequest()
                {
                    Id = InitObject.IssueId
                },
                GetNextStage = result =>
                {
                    Context.Issue = result.Model;
                    // A task without a contour has nowhere to keep drafts, so the chain stops here
                    // rather than requesting a contour with a null id.
                    if (!Context.Issue.ContourId.HasValue)
                    {
                        Error = SALError.Create("TaskHasNoContour", $"У задачи #{Context.Issue.Id} нет контура — черновиков нет, смотрите git");
                        return Failed;
                    }
                    return ContourGet;
                },
                GetNextErrorStage = () =>
                {
                    // Only a missing task is rewritten to TaskNotFound. For any other code the
                    // handler returns null and leaves the original Error untouched.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SALError.Create("TaskNotFound", $"Задачи #{InitObject.IssueId} нет");
                        return Failed;
                    }
                    return null;
                }
            };
            return stage;
        }

        public CRUDGet<ContourEntity> ContourGet()
        {
            var stage = new CRUDGet<ContourEntity>("Получаем контур задачи")
            {
                GetData = stage => new CRUDGetRequest()
                {
                    Id = Context.Issue.ContourId
                },
                GetNextStage = result =>
                {
                    Context.Contour = result.Model;
                    // Any status other than exactly "running" counts as stopped, because the later
                    // query has to execute inside a live contour.
                    if (Context.Contour.Status != "running")
                    {
                        Error = SALError.Create("ContourStopped", $"Контур задачи {Context.Contour.Name} остановлен — доступен просмотр из git");
                        return Failed;
                    }
                    return ProjectGet;
                },
                GetNextErrorStage = () =>
                {
                    // This mirrors the issue lookup: only EntityNotFound becomes ContourNotFound,
                    // and other errors fall through with null.
                    if (Error.Code != "EntityNotFound")
                    {
                        return null;
                    }
                    Error = SALError.Create("ContourNotFound", $"Контура задачи #{Context.Issue.Id} больше нет — доступен просмотр из git");
                    return Failed;
                }
            };
            return stage;
        }

        public CRUDGet<ProjectEntity> ProjectGet()
        {
            var stage = new CRUDGet<ProjectEntity>("Получаем проект контура")
            {
                GetData = stage => new CRUDGetRequest()
                {
                    Id = Context.Contour.ProjectId
                },
                GetNextStage = result =>
                {
                    Context.Project = result.Model;
                    return ServerGet;
                }
            };
            return stage;
        }

        public CRUDGet<ServerEntity> ServerGet()
        {
            var stage = new CRUDGet<ServerEntity>("Получаем сервер")
            {
                GetData = stage => new CRUDGetRequest()
                {
                    Id = Context.Contour.ServerId
                },
                GetNextStage = result =>
                {
                    Context.Server = result.Model;
                    return ArtifactRowsGet;
                }
            };
            return stage;
        }

        public CommandDefinition ArtifactRowsGet()
        {
            var stage = new CommandDefinition("Строки артефакта в контуре задачи", "Server.Contour.Execute")
            {
                GetData = stage =>
                {
                    // The command is addressed to the agent named after the contour's server,
                    // which is why ServerGet must run before this stage.
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = Context.Server.Name;
                    return new
                    {
                        Contour = $"{Context.Project.Name}-{Context.Contour.Name}",
                        Handler = "System.CRUD.Models.Action",
                        Body = new
                        {
                            Model = "Artifact",
                            Action = "QueryFilter",
                            Data = new
                            {
                                Filter = Helpers.QB.Filter("And", Helpers.QB.Condition("string", "Project", "Equal", InitObject.Project), Helpers.QB.Condition("string", "Category", "Equal", InitObject.Category), Helpers.QB.Condition("string", "type_name", "Equal", InitObject.TypeName)),
                                Limit = 4,
                                Fields = new[] { "type_name", "Origin", "Source_Code", "Source_Data" }
                            }
                        },
                        Ttl = "00:01:00"
                    };
                },
                GetNextStage = () =>
                {
                    // This assumes the response always holds a Models array; the cast fails if
                    // that node is of another type.
                    Context.Rows = (JArray)Result["Response"]["Models"];
                    return PrepareData;
                }
            };
            return stage;
        }

        public TransformDefinition PrepareData()
        {
            var stage = new TransformDefinition("Подготовка данных")
            {
                GetNextStage = () =>
                {
                    // For these project names the artifact is held as structured data, so
                    // Source_Data is rendered as indented JSON; every other project uses the raw
                    // Source_Code text.
                    var structured = new[] { "CRUD", "FPH", "BPH", "EPH", "EVENT" }.Contains(InitObject.Project);
                    // When several rows share an origin, only the first in response order is used,
                    // and a row lacking the chosen field yields null. For example, project "FPH"
                    // with one git row and no draft row gives Git as indented JSON and Draft as
                    // null.
                    var gitRow = Context.Rows.FirstOrDefault(x => (string)x["Origin"] == "git");
                    var draftRow = Context.Rows.FirstOrDefault(x => (string)x["Origin"] == "draft");
                    Context.Git = gitRow == null ? null : (structured ? gitRow["Source_Data"]?.ToString(Newtonsoft.Json.Formatting.Indented) : (string)gitRow["Source_Code"]);
                    Context.Draft = draftRow == null ? null : (structured ? draftRow["Source_Data"]?.ToString(Newtonsoft.Json.Formatting.Indented) : (string)draftRow["Source_Code"]);
                    return Success;
                }
            };
            return stage;
        }
    }
}
