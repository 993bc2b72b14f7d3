/*
 * Loads one task by id and gathers everything about it: the task and its version, the links where
 * it is either end, its project, the branch contents (commits and artifact changes) and the draft
 * artifacts on its contour. Each stage's GetNextStage writes into Context and names the next
 * stage, and Success copies Context into the result. The order matters: IssueGet fills
 * Context.Issue and the empty arrays before any other stage reads them, and ProjectGet runs before
 * DraftsGet because the contour address uses the project name. ChangesRoute takes the branch
 * contents from a snapshot or from the ChangesGet subprocess, and then DraftsRoute runs.
 */
using System.Collections.Generic;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Issue;
using CRUD.Models.IssueLink;
using CRUD.Models.Project;
using CRUD.Models.Server;
using Newtonsoft.Json.Linq;
using SAL.Schema.Filters;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Tasks.Get")]
    public class HubTasksGet : BaseTypedProcess<HubTasksGetInitObject, HubTasksGetContext, HubTasksGetProcessResult>, IProcessScript
    {
        public HubTasksGet(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer => "platform";

        /// <summary>
        /// Entry point: every run begins by loading the task.
        /// </summary>
        public StartDefinition Start() =>
            new StartDefinition("Start")
            {
                GetNextStage = () => IssueGet
            };

        /// <summary>
        /// Returns whatever Error holds when reached; the only explicit route here is a missing
        /// task in IssueGet.
        /// </summary>
        public EndDefinition Failed() =>
            new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error)
            };

        /// <summary>
        /// Snapshot and SnapshotAt are set only on the snapshot route in ChangesRoute; Commits,
        /// Changes and Drafts are at least empty arrays.
        /// </summary>
        public EndDefinition Success() =>
            new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubTasksGetProcessResult
                {
                    Issue = Context.Issue,
                    Version = Context.Version,
                    BaseBranch = Context.BaseBranch,
                    Commits = Context.Commits,
                    Changes = Context.Changes,
                    Snapshot = Context.Snapshot,
                    SnapshotAt = Context.SnapshotAt,
                    Drafts = Context.Drafts,
                    Links = Context.Links
                })
            };

        public CRUDGet<IssueEntity> IssueGet() =>
            new CRUDGet<IssueEntity>("Получаем задачу")
            {
                GetData = stage => new CRUDGetRequest
                {
                    Id = InitObject.Id,
                    WithVersion = true
                },
                GetNextStage = result =>
                {
                    Context.Issue = result.Model;
                    Context.Version = result.Version;
                    // Only Kind "hotfix" is based on master; every other kind, for example
                    // "feature", gets "dev".
                    Context.BaseBranch = Context.Issue.Kind == "hotfix" ? "master" : "dev";
                    // Empty arrays, so routes that skip the branch or draft stages still return
                    // arrays rather than nulls.
                    Context.Commits = new JArray();
                    Context.Changes = new JArray();
                    Context.Drafts = new JArray();
                    return LinksGet;
                },
                GetNextErrorStage = () =>
                {
                    // Only EntityNotFound becomes TaskNotFound with the requested id; any other
                    // error returns null and keeps its original Error.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SAL.Abstractions.SALError.Create("TaskNotFound", $"Задачи #{InitObject.Id} нет");
                        return Failed;
                    }
                    return null;
                }
            };

        /// <summary>
        /// The Or filter matches links where the task is the source or the target, so links in both
        /// directions are returned.
        /// </summary>
        public CRUDQuery<IssueLinkEntity> LinksGet() =>
            new CRUDQuery<IssueLinkEntity>("Получаем связи задачи")
            {
                GetData = stage => new CRUDQueryRequest
                {
                    Filter = (FilterNode)QB.Filter("Or",
                        QB.Condition("long", "FromId", "Equal", InitObject.Id),
                        QB.Condition("long", "ToId", "Equal", InitObject.Id))
                },
                GetNextStage = result =>
                {
                    Context.Links = result.Models;
                    return ProjectGet;
                }
            };

        /// <summary>
        /// Reads Context.Issue.ProjectId, so it depends on IssueGet having run.
        /// </summary>
        public CRUDGet<ProjectEntity> ProjectGet() =>
            new CRUDGet<ProjectEntity>("Получаем проект")
            {
                GetData = stage => new CRUDGetRequest { Id = Context.Issue.ProjectId },
                GetNextStage = result =>
                {
                    Context.Project = result.Model;
                    return ChangesRoute;
                }
            };

        public TransformDefinition ChangesRoute() =>
            new TransformDefinition("Откуда состав ветки")
            {
                GetNextStage = () =>
                {
                    // A task with no branch, or still open, has no branch contents, so Commits and
                    // Changes stay empty.
                    if (string.IsNullOrEmpty(Context.Issue.Branch) || Context.Issue.Status == "open")
                        return DraftsRoute;
                    // Опубликованная (или сданная на проверку) задача со снимком берёт состав из снимка.
                    if (Context.Issue.ArtifactChanges is JArray && Context.Issue.ArtifactChanges.Count > 0)
                    {
                        // A non-empty ArtifactChanges array is taken as a saved snapshot and used
                        // instead of live data; Commits falls back to an empty array when
                        // Issue.Changes is null.
                        Context.Snapshot = true;
                        Context.SnapshotAt = Context.Issue.SnapshotAt;
                        Context.Commits = Context.Issue.Changes ?? new JArray();
                        Context.Changes = Context.Issue.ArtifactChanges;
                        return DraftsRoute;
                    }
                    // For example, a task with a branch, status "review" and empty ArtifactChanges
                    // gets live contents from the subprocess.
                    return ChangesGet;
                }
            };

        public TransformDefinition DraftsRoute() =>
            new TransformDefinition("Есть ли контур задачи")
            {
                GetNextStage = () => !Context.Issue.ContourId.HasValue
                    ? Success
                    : ContourGet
            };

        public CRUDGet<ContourEntity> ContourGet() =>
            new CRUDGet<ContourEntity>("Получаем контур задачи")
            {
                GetData = stage => new CRUDGetRequest { Id = Context.Issue.ContourId },
                GetNextStage = result =>
                {
                    Context.Contour = result.Model;
                    // Drafts are queried only for a contour whose status is "running"; a contour
                    // with status "stopped" ends in Success with no drafts.
                    return Context.Contour.Status != "running" ? Success : ServerGet;
                },
                GetNextErrorStage = () =>
                {
                    if (Error.Code != "EntityNotFound")
                        return null;
                    // A deleted contour is not a failure: clearing Error lets Success report
                    // normally.
                    Error = null;
                    return Success;
                }
            };

        public CRUDGet<ServerEntity> ServerGet() =>
            new CRUDGet<ServerEntity>("Получаем сервер")
            {
                GetData = stage => new CRUDGetRequest { Id = Context.Contour.ServerId },
                GetNextStage = result =>
                {
                    Context.Server = result.Model;
                    return DraftsGet;
                }
            };

        /// <summary>
        /// Flattens the Items of every projection in Response.Projects, keeps those with HasDraft
        /// true, and stores a reduced object per item; a missing HasConflict becomes false.
        /// </summary>
        public CommandDefinition DraftsGet() =>
            new CommandDefinition("Драфты контура задачи", "Server.Contour.Execute")
            {
                GetData = stage =>
                {
                    // Sends the command to the agent on the contour's server, chosen by the
                    // server's name.
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = Context.Server.Name;

                    // The contour is addressed as project name plus contour name, for example
                    // project "crm" and contour "t42" give "crm-t42"; the agent call may take up
                    // to one minute.
                    return new
                    {
                        Contour = $"{Context.Project.Name}-{Context.Contour.Name}",
                        Name = "System.Artifacts.GetStates",
                        Request = new { },
                        Timeout = "00:01:00"
                    };
                },
                GetNextStage = () =>
                {
                    // В Response лежит список проекций Projects; в контекст сохраняется только список драфтов.
                    Context.Drafts = new JArray(((IEnumerable<JToken>)Result["Response"]["Projects"])
                        .SelectMany(project => project["Items"])
                        .Where(item => (bool)item["HasDraft"])
                        .Select(item => JObject.FromObject(new
                        {
                            Project = (string)item["Project"],
                            Category = (string)item["Category"],
                            Layer = (string)item["Layer"],
                            Name = (string)item["Name"],
                            State = (string)item["State"],
                            HasConflict = ((bool?)item["HasConflict"]).GetValueOrDefault(),
                            DraftModified = item["DraftModified"]
                        })));
                    return Success;
                }
            };

        /// <summary>
        /// Calls a separate process for the live branch contents when no snapshot exists.
        /// </summary>
        public SubDefinition<HubCommonTasksChangesGetInitObject, HubCommonTasksChangesGetProcessResult> ChangesGet() =>
            new SubDefinition<HubCommonTasksChangesGetInitObject, HubCommonTasksChangesGetProcessResult>("Живой состав ветки")
            {
                GetData = stage => new HubCommonTasksChangesGetInitObject { IssueId = Context.Issue.Id },
                GetNextStage = result =>
                {
                    // Replaces the empty arrays from IssueGet; Snapshot is left unset on this
                    // route.
                    Context.Commits = result.Commits;
                    Context.Changes = result.Changes;
                    return DraftsRoute;
                }
            };
    }
}
