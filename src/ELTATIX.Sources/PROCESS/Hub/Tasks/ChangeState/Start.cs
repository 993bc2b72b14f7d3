/*
 * Runs a staged process that moves one issue to a requested status, with each stage naming the
 * next. It loads the issue, then its part_of links and the issues on their other side, and checks
 * the transition table and the part rules. When a top-level issue is marked done, it also checks
 * depends_on issues. If the issue has a contour, it asks that contour's server agent about drafts
 * and conflicts, then takes a branch snapshot. Accepted paths end by patching the issue, adding a
 * history entry and returning Success, and rejections set Error and end at Failed. Stages share
 * state through Context, so later stages rely on fields filled earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Issue;
using CRUD.Models.IssueLink;
using CRUD.Models.Project;
using CRUD.Models.Server;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS;

[Process("Hub.Tasks.ChangeState")]
public partial class HubTasksChangeState(JToken initObject, JObject session) :
    BaseTypedProcess<HubTasksChangeStateInitObject, HubTasksChangeStateContext, HubTasksChangeStateProcessResult>(
        initObject, session), IProcessScript
{
    public override string Layer => "platform";

    #region Форматтер для выводов

    public StartDefinition Start() =>
        new StartDefinition("Start") { GetNextStage = () => IssueGet };

    /// <summary>
    /// Returns whatever Error the rejecting stage set just before it routed here.
    /// </summary>
    public EndDefinition Failed() =>
        new EndDefinition("Failed") { GetData = stage => FailedResult(Error) };

    /// <summary>
    /// Echoes the requested Id and Status from the input, not values read back from the stored
    /// issue.
    /// </summary>
    public EndDefinition Success() =>
        new EndDefinition("Success") { GetData = stage => SuccessResult(new HubTasksChangeStateProcessResult() { Id = InitObject.Id, Status = InitObject.Status }) };

    #endregion

    #region CRUD Получаем задачу

    public CRUDGet<IssueEntity> IssueGet() =>
        new CRUDGet<IssueEntity>("Получаем задачу")
        {
            GetData = stage => new CRUDGetRequest()
            {
                Id = InitObject.Id
            },
            GetNextStage = result =>
            {
                // Context.Issue keeps the status as loaded before the update, and HistoryAdd later
                // reads it as the old value.
                Context.Issue = result.Model;
                return PartLinksGet;
            },
            GetNextErrorStage = () =>
            {
                // Only a missing issue becomes TaskNotFound and goes to Failed; for any other
                // error code this returns no stage and leaves Error as it was.
                if (Error.Code == "EntityNotFound")
                {
                    Error = SALError.Create("TaskNotFound", $"Задачи #{InitObject.Id} нет");
                    return Failed;
                }

                return null;
            }
        };

    #endregion

    #region CRUD Связи «часть задачи»

    public CRUDQuery<IssueLinkEntity> PartLinksGet() =>
        new CRUDQuery<IssueLinkEntity>("Связи «часть задачи»")
        {
            // Связи типа part_of, в которых задача — либо часть (FromId), либо родитель (ToId)
            GetData = stage => new CRUDQueryRequest()
            {
                Filter = Filter("And",
                    Condition("string", "Kind", "Equal", "part_of"),
                    Filter("Or",
                        Condition("long", "FromId", "Equal", InitObject.Id),
                        Condition("long", "ToId", "Equal", InitObject.Id)
                    )
                )
            },
            GetNextStage = result =>
            {
                Context.PartLinks = result.Models;
                // Parts starts empty so TransitionCheck can filter it even when PartsGet is
                // skipped.
                Context.Parts = [];

                // Не часть — идём к обычным проверкам перехода
                if (Context.PartLinks.Length == 0)
                {
                    // With no links, Parent stays null, so the issue is checked as top-level with
                    // no parts.
                    return TransitionCheck;
                }

                return PartsGet;
            }
        };

    #endregion

    #region Transform Проверяем переход

    /// <summary>
    /// Decides whether the move from the loaded status to the requested one is allowed. It then
    /// picks IssueUpdate for parts and for top-level targets other than done, and DependsOnLinksGet
    /// for done on a top-level issue.
    /// </summary>
    public TransformDefinition TransitionCheck() =>
        new TransformDefinition("Проверяем переход")
        {
            GetNextStage = () =>
            {
                // Допустимые переходы
                var transitions = new Dictionary<string, string[]>()
                {
                    ["open"] = ["rejected"],
                    ["in_progress"] = ["code_review", "done", "rejected"],
                    ["code_review"] = ["done", "in_progress", "rejected"],
                    ["done"] = ["in_progress", "rejected"],
                    ["in_release"] = [],
                    ["released"] = [],
                    ["closed"] = [],
                    ["rejected"] = ["open"],
                };

                // Открытая часть сама может сдаваться или быть отклонена отдельно от родителя
                if (Context.Parent != null)
                {
                    // Example: a part in open may go to done, while a top-level issue in open
                    // asking for done is denied, because open then allows only rejected.
                    transitions["open"] = ["done", "rejected"];
                    transitions["done"] = ["in_progress", "rejected"];
                }

                var current = Context.Issue.Status;
                // A current status missing from the table leaves allowed null, so every target is
                // denied and the message says nothing is allowed. in_release, released and closed
                // map to empty arrays, so every request from them is denied too.
                if (!transitions.TryGetValue(current, out var allowed) || !allowed.Contains(InitObject.Status))
                {
                    var code = "TaskTransitionDenied";
                    Error = SALError.Create(code, $"Переход {current} -> {InitObject.Status} не разрешён (допустимо: {(allowed != null && allowed.Length > 0 ? string.Join(", ", allowed) : "ничего")})");
                    return Failed;
                }

                // Часть отмечается «Готово», только пока родитель в работе
                if (Context.Parent != null)
                {
                    // A part may be marked done only while its parent is in_progress or
                    // code_review. Other allowed targets pass whatever the parent's status is.
                    // Parts skip the open-parts and dependency checks and get no snapshot.
                    var parentInWork = Context.Parent.Status is "in_progress" or "code_review";
                    if (InitObject.Status == "done" && !parentInWork)
                    {
                        var code = "PartParentNotInWork";
                        Error = SALError.Create(code, $"#{Context.Issue.Id} — часть #{Context.Parent.Id}, а родитель в статусе {Context.Parent.Status}: часть отмечается, пока родитель в работе");
                        return Failed;
                    }

                    return IssueUpdate;
                }

                // Отдельная задача сдаётся/отклоняется, только отметив каждую свою часть; нечего — можно
                var finishedParts = InitObject.Status == "done"
                    ? new[] { "done", "rejected", "closed", "in_release", "released" }
                    : new[] { "rejected", "closed" };
                // What counts as finished depends on the target. For done, a part in done,
                // rejected, closed, in_release or released is finished; for any other target, only
                // rejected or closed. Example: one part in done blocks rejecting the issue but not
                // marking it done.
                var openParts = Context.Parts.Where(x => !finishedParts.Contains(x.Status)).ToArray();
                // Open parts block only done and rejected; for other targets the list is built but
                // not used.
                if ((InitObject.Status == "done" || InitObject.Status == "rejected") && openParts.Length > 0)
                {
                    var details = string.Join(", ", openParts.Select(x => $"#{x.Id} ({x.Status})"));
                    var code = "TaskHasOpenParts";
                    Error = SALError.Create(code, $"У #{Context.Issue.Id} есть неотмеченные части: {details} — отметьте каждую ({(InitObject.Status == "done" ? "«Готово» или «Отклонить»" : "«Отклонить» или «Закрыть»")}) или отвяжите");
                    return Failed;
                }

                // Задача-зависимость — внешний объект, а не подобъект: незавершённый depends_on блокирует готовность
                if (InitObject.Status == "done")
                {
                    // Only done goes on to the dependency, draft and snapshot checks.
                    return DependsOnLinksGet;
                }

                // Other allowed targets, such as in_progress or open, write the status straight
                // away.
                return IssueUpdate;
            }
        };

    #endregion

    #region CRUD Пишем статус

    /// <summary>
    /// The patch always sets Status. When a top-level issue is marked done, it also stores the
    /// snapshot that SnapshotGet put into Context, stamped with the current UTC time.
    /// </summary>
    public CRUDUpdate<IssueEntity> IssueUpdate() =>
        new CRUDUpdate<IssueEntity>("Пишем статус")
        {
            GetData = stage =>
            {
                // Снимок состава ветки фиксируется вместе с готовностью
                // Части снапшот не получают: единица подтверждения — задача верхнего уровня
                var patch = CRUDPatch.Of<IssueEntity>(InitObject.Id).Set(x => x.Status, InitObject.Status);
                if (InitObject.Status == "done" && Context.Parent == null)
                {
                    patch = patch
                        .Set(x => x.Changes, Context.SnapshotCommits ?? new JArray())
                        .Set(x => x.ArtifactChanges, Context.SnapshotChanges ?? new JArray())
                        .Set(x => x.SnapshotAt, DateTime.UtcNow);
                }

                return patch;
            },
            GetNextStage = result => HistoryAdd
        };

    #endregion

    #region Sub Пишем журнал

    /// <summary>
    /// Runs the history subprocess with one Status entry whose old value is the status IssueGet
    /// loaded; a blank or whitespace-only comment is sent as null.
    /// </summary>
    public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> HistoryAdd() =>
        new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Пишем журнал")
        {
            GetData = stage => new HubTasksHistoryAddInitObject()
            {
                IssueId = InitObject.Id,
                Kind = "state",
                Entries = [
                    new()
                    {
                        Field = $"Status",
                        OldValue = Context.Issue.Status,
                        NewValue = InitObject.Status
                    }
                ],
                Comment = string.IsNullOrWhiteSpace(InitObject.Comment) ? null : InitObject.Comment
            },
            GetNextStage = result => Success
        };

    #endregion

    #region CRUD Получаем зависимости задачи

    /// <summary>
    /// Loads only depends_on links whose FromId is this issue; the issues it depends on sit at the
    /// ToId end.
    /// </summary>
    public CRUDQuery<IssueLinkEntity> DependsOnLinksGet() =>
        new CRUDQuery<IssueLinkEntity>("Получаем зависимости задачи")
        {
            GetData = stage => new CRUDQueryRequest()
            {
                Filter = Filter("And",
                    Condition("long", "FromId", "Equal", InitObject.Id),
                    Condition("string", "Kind", "Equal", "depends_on")
                )
            },
            GetNextStage = result =>
            {
                Context.DependsOnLinks = result.Models;
                // DependsOn starts empty so DependsOnCheck finds nothing to block when
                // DependsOnGet is skipped.
                Context.DependsOn = [];

                // Без зависимостей — сразу проверка
                if (Context.DependsOnLinks.Length == 0)
                {
                    return DependsOnCheck;
                }

                return DependsOnGet;
            }
        };

    #endregion

    #region Transform Проверяем зависимости

    public TransformDefinition DependsOnCheck() =>
        new TransformDefinition("Проверяем зависимости")
        {
            GetNextStage = () =>
            {
                // rejected is not in this list, so a rejected dependency still blocks done.
                // Example: dependencies #3 in closed and #4 in rejected give TaskBlocked naming
                // only #4 (rejected).
                var finished = new[] { "done", "in_release", "released", "closed" };
                var notFinished = Context.DependsOn
                    .Where(x => !finished.Contains(x.Status))
                    .Select(x => $"#{x.Id} ({x.Status})").ToArray();

                if (notFinished.Length > 0)
                {
                    Error = SALError.Create("TaskBlocked",
                        $"#{InitObject.Id} зависит от незавершённых задач: {string.Join(", ", notFinished)} — сначала «Готово» у них или снимите связь");
                    return Failed;
                }

                // Only issues with a contour go through the contour, project, server and draft
                // stages before the snapshot.
                if (Context.Issue.ContourId != null)
                {
                    return ContourGet;
                }

                // У задачи без контура нет ветки — драфтов и конфликтов быть не может
                return SnapshotGet;
            }
        };

    #endregion

    #region CRUD Получаем контур задачи

    public CRUDGet<ContourEntity> ContourGet() =>
        new CRUDGet<ContourEntity>("Получаем контур задачи")
        {
            GetData = stage => new CRUDGetRequest()
            {
                Id = Context.Issue.ContourId
            },
            GetNextStage = result =>
            {
                Context.Contour = result.Model;
                return ProjectGet;
            },
            GetNextErrorStage = () =>
            {
                // A contour that no longer exists clears Error and continues to the snapshot as if
                // there were no contour; any other error code gets no stage here.
                if (Error.Code == "EntityNotFound")
                {
                    // Удалённый контур не держит задачу — как и нет контура
                    Error = null;
                    return SnapshotGet;
                }

                return null;
            }
        };

    #endregion

    #region CRUD Получаем проект

    /// <summary>
    /// The project is used only to build the contour name that DraftsGet sends.
    /// </summary>
    public CRUDGet<ProjectEntity> ProjectGet() =>
        new CRUDGet<ProjectEntity>("Получаем проект")
        {
            GetData = stage => new CRUDGetRequest()
            {
                Id = Context.Issue.ProjectId
            },
            GetNextStage = result =>
            {
                Context.Project = result.Model;
                return ServerGet;
            }
        };

    #endregion

    #region CRUD Получаем сервер

    /// <summary>
    /// ServerId comes from the contour that ContourGet loaded, so this stage must run after it.
    /// </summary>
    public CRUDGet<ServerEntity> ServerGet() =>
        new CRUDGet<ServerEntity>("Получаем сервер")
        {
            GetData = stage => new CRUDGetRequest()
            {
                Id = Context.Contour.ServerId
            },
            GetNextStage = result =>
            {
                Context.Server = result.Model;
                return DraftsGet;
            }
        };

    #endregion

    #region Command Драфты контура задачи

    /// <summary>
    /// Sends the contour's server agent a request for artifact states, then reads the reply from
    /// Result. Only items with HasDraft set are kept, flattened across every entry of
    /// Response.Projects.
    /// </summary>
    public CommandDefinition DraftsGet() =>
        new CommandDefinition("Драфты контура задачи", "Server.Contour.Execute")
        {
            GetData = stage =>
            {
                // The command goes to the server agent whose name is the loaded server's Name.
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = Context.Server.Name;
                // The contour is named by joining the project and contour names with a hyphen, so
                // project crm and contour dev give crm-dev; the timeout is one minute.
                return new
                {
                    Contour = Context.Project.Name + "-" + Context.Contour.Name,
                    Command = "System.Artifacts.GetStates",
                    Data = new { },
                    Timeout = "00:01:00"
                };
            },
            GetNextStage = () =>
            {
                // Драфты есть в SA только в обычных проектах; SA-проекты в их список не попадают — там не контролируем
                var items = ((JArray)Result["Response"]["Projects"])
                    .SelectMany(project => project["Items"])
                    .Where(item => (bool)item["HasDraft"]).ToArray();

                // Неразрешённый конфликт ветки блокирует «Готово» раньше проверки драфтов
                var conflicts = items
                    .Where(item => (bool?)item["HasConflict"] == true)
                    .Select(item => $"{item["Project"]}/{item["Category"]}/{item["Name"]}").ToArray();
                // Conflicts are sought only among drafted items, and a missing HasConflict counts
                // as no conflict. They are checked before plain drafts, so an item with both
                // reports TaskHasConflicts. The message gives the total count but names at most
                // ten items.
                if (conflicts.Length > 0)
                {
                    var code = "TaskHasConflicts";
                    Error = SALError.Create(code, $"В контуре {Context.Contour.Name} драфты с неразрешённым конфликтом ветки ({conflicts.Length}): {string.Join(", ", conflicts.Take(10))} — разрешите конфликты в Hub, закоммитьте, затем «Готово»");
                    return Failed;
                }

                // Each draft is named Project/Category/Name, so an item with project A, category B
                // and name C becomes A/B/C.
                Context.Drafts = items
                    .Select(item => $"{item["Project"]}/{item["Category"]}/{item["Name"]}")
                    .ToArray();

                // Есть драфты — их нужно закоммитить и повторить «Готово»
                if (Context.Drafts.Length > 0)
                {
                    // Any remaining draft blocks done; as with conflicts, the message names at
                    // most the first ten.
                    var code = "TaskHasDrafts";
                    Error = SALError.Create(code, $"В контуре {Context.Contour.Name} есть незакоммиченные драфты ({Context.Drafts.Length}): {string.Join(", ", Context.Drafts.Take(10))} — закоммитьте, затем «Готово»");
                    return Failed;
                }

                return SnapshotGet;
            }
        };

    #endregion

    #region Sub Снимок состава ветки

    public SubDefinition<HubCommonTasksChangesGetInitObject, HubCommonTasksChangesGetProcessResult> SnapshotGet() =>
        new SubDefinition<HubCommonTasksChangesGetInitObject, HubCommonTasksChangesGetProcessResult>("Снимок состава ветки")
        {
            // Состав ветки задачи на момент «Готово»
            GetData = stage => new HubCommonTasksChangesGetInitObject() { IssueId = InitObject.Id },
            GetNextStage = result =>
            {
                // A null Commits or Changes from the subprocess becomes an empty array, and
                // IssueUpdate stores both on the issue.
                Context.SnapshotCommits = result.Commits ?? new JArray();
                Context.SnapshotChanges = result.Changes ?? new JArray();
                return IssueUpdate;
            }
        };

    #endregion

    #region CRUD Получаем задачи-зависимости

    /// <summary>
    /// Loads, in one query by id list, the issues at the ToId end of every depends_on link.
    /// </summary>
    public CRUDQuery<IssueEntity> DependsOnGet() =>
        new CRUDQuery<IssueEntity>("Получаем задачи-зависимости")
        {
            GetData = stage => new CRUDQueryRequest()
            {
                Filter = Filter("And",
                    Condition("long[]", "Id", "In", Context.DependsOnLinks.Select(x => x.ToId).ToArray())
                )
            },
            GetNextStage = result =>
            {
                Context.DependsOn = result.Models;
                return DependsOnCheck;
            }
        };

    #endregion

    #region CRUD Родитель и части

    public CRUDQuery<IssueEntity> PartsGet() =>
        new CRUDQuery<IssueEntity>("Родитель и части")
        {
            GetData = stage =>
            {
                // Берём другую сторону каждой связи: родителя (ToId, где задача — FromId) и части
                var ids = Context.PartLinks.Select(x => x.FromId == InitObject.Id ? x.ToId : x.FromId).ToArray();
                return new CRUDQueryRequest()
                {
                    Filter = Filter("And", Condition("long[]", "Id", "In", ids))
                };
            },
            GetNextStage = result =>
            {
                // The reply holds the parent and the parts together, so they are told apart by the
                // link direction.
                var issues = result.Models;
                // The parent is the ToId of the first link where this issue is the FromId. If no
                // such link exists, parentId is null, Parent stays null and every loaded issue
                // becomes a part. Example: for issue 5, links 5→7 and 9→5 give parent 7 and parts
                // [9].
                var parentId = Context.PartLinks.Where(x => x.FromId == InitObject.Id).Select(x => (long?)x.ToId).FirstOrDefault();
                Context.Parent = issues.FirstOrDefault(x => x.Id == parentId);
                Context.Parts = issues.Where(x => x.Id != parentId).ToArray();
                return TransitionCheck;
            }
        };

    #endregion
}
