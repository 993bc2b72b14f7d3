/*
 * Closes a hub task as a chain of stages that runs from Start to Success or Failed. The stages
 * load the task, then the tasks linked to it as parts. The task is refused if it is in_release or
 * already closed, or if any part is neither closed nor rejected. If the task owns its contour and
 * no other task in a busy status uses that contour, the contour is removed first. The status is
 * then set to closed and a history entry is written. Context carries the task, its parts, the
 * contour's other users and the ContourRemoved flag between stages.
 */
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using CRUD.Models.Issue;
using CRUD.Models.IssueLink;
using CRUD.Models.IssueHistory;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Script.Helpers;
using System.Linq;

namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Tasks.Close")]
    public class HubTasksClose : BaseTypedProcess<HubTasksCloseInitObject, HubTasksCloseContext, HubTasksCloseProcessResult>, IProcessScript
    {
        public HubTasksClose(JToken initObject, JObject session) : base(initObject, session) { }
        public override string Layer => "platform";

        public StartDefinition Start() => new StartDefinition("Start")
        {
            GetNextStage = () => IssueGet
        };

        public EndDefinition Failed() => new EndDefinition("Failed")
        {
            GetData = stage => FailedResult(Error)
        };

        public EndDefinition Success()
        {
            // ContourRemoved is true only when the ContourRemove stage finished; if the contour
            // was kept or there was none, it stays false.
            return new("Success")
            {
                GetData = stage => SuccessResult(new HubTasksCloseProcessResult()
                {
                    Id = InitObject.Id,
                    Status = "closed",
                    ContourRemoved = Context.ContourRemoved
                })
            };
        }

        public CRUDGet<IssueEntity> IssueGet() => new CRUDGet<IssueEntity>("Получаем задачу")
        {
            GetData = stage => new CRUDGetRequest { Id = InitObject.Id },
            GetNextStage = result =>
            {
                Context.Issue = result.Model;
                // Parts starts empty, so a task with no part links reaches CloseCheck with nothing
                // to check and passes the open-parts test.
                Context.Parts = [];
                return PartLinksGet;
            },
            GetNextErrorStage = () =>
            {
                if (Error.Code == "EntityNotFound")
                {
                    // A missing task is reported under this process's own TaskNotFound code
                    // instead of the CRUD EntityNotFound code.
                    Error = SALError.Create("TaskNotFound", $"Задачи #{InitObject.Id} нет");
                    return Failed;
                }
                return null!;
            },
        };

        public CRUDQuery<IssueLinkEntity> PartLinksGet() => new CRUDQuery<IssueLinkEntity>("Части задачи")
        {
            GetData = stage =>
            {
                /// <see cref="Hub.Tasks.Update"/>
                var query = new CRUDQueryRequest();
                query.Filter = QB.Filter("And",
                    QB.Condition("long", "ToId", "Equal", InitObject.Id),
                    QB.Condition("string", "Kind", "Equal", "part_of"));
                return query;
            },
            GetNextStage = result =>
            {
                // Each link points from a part (FromId) to this task (ToId), so the FromId values
                // are the part task ids.
                var ids = result.Models.Select(x => x.FromId).ToArray();
                if (ids.Length == 0) return CloseCheck;
                // These entities hold only an Id. PartsGet replaces them with full records, so
                // their Status is never checked.
                Context.Parts = [.. ids.Select(id => new IssueEntity { Id = id })];
                return PartsGet;
            }
        };

        public TransformDefinition CloseCheck() => new TransformDefinition("Проверяем, можно ли закрыть")
        {
            GetNextStage = () =>
            {
                /// задачи в статусах in_release и closed закрыть нельзя: closed уже закрыта
                if (Context.Issue.Status == "in_release" || Context.Issue.Status == "closed")
                {
                    var code = "TaskNotClosable";
                    Error = SALError.Create(code, $"Задача #{Context.Issue.Id} в статусе {Context.Issue.Status}: закрыть нельзя");
                    return Failed;
                }
                /// задача закрывается только когда собрана целиком: каждая часть закрыта или отклонена
                var open = Context.Parts.Where(x => x.Status != "closed" && x.Status != "rejected").ToArray();
                if (open.Length > 0)
                {
                    var code = "TaskHasOpenParts";
                    Error = SALError.Create(code, $"У #{Context.Issue.Id} есть незакрытые части: {string.Join(", ", open.Select(x => $"#{x.Id} ({x.Status})"))} — закройте или отклоните каждую либо отвяжите");
                    return Failed;
                }
                // The contour is handled only when the task both references a contour and owns it;
                // otherwise the task is closed and the contour is left as it is.
                return Context.Issue.ContourId != null && Context.Issue.ContourOwned ? ContourUsersGet : IssueClosed;
            }
        };

        public CRUDQueryProperties<IssueEntity> ContourUsersGet() => new CRUDQueryProperties<IssueEntity>("Кто ещё работает на контуре")
        {
            /// <see cref="Hub.Tasks.Update"/>
            /// CRUD не поддерживает выборку по status <> ...: забираем занятые статусы позитивным списком
            GetData = stage => new CRUDQueryPropertiesRequest<IssueEntity>
            {
                Filter = QB.Filter("And",
                    QB.Condition("long", "ContourId", "Equal", Context.Issue.ContourId),
                    QB.Condition("long", "Id", "NotEqual", Context.Issue.Id),
                    QB.Condition("string[]", "Status", "In", new[] { "in_progress", "code_review", "done", "in_release" }))
            }.Select(x => x.Status),
            GetNextStage = result =>
            {
                // Each row becomes a label such as "#42 (code_review)" that HistoryAdd puts in the
                // journal note.
                Context.ContourUsers = [.. result.Models.Select(t => $"#{(long)t["Id"]} ({(string)t["Status"]})")];
                // Any other task still active on the contour keeps it in place; only an unused
                // contour goes to ContourRemove before the close.
                return Context.ContourUsers.Length > 0 ? IssueClosed : ContourRemove;
            }
        };

        public CRUDUpdate<IssueEntity> IssueClosed() => new CRUDUpdate<IssueEntity>("Закрываем задачу")
        {
            GetData = stage => CRUDPatch.Of<IssueEntity>(InitObject.Id)
                .Set(x => x.Status, "closed"),
            GetNextStage = result => HistoryAdd
        };

        public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> HistoryAdd() => new("Пишем журнал")
        {
            GetData = stage =>
            {
                // The note explains the contour outcome only when the contour stages ran; a task
                // without an owned contour gets no contour note.
                string? contourNote = Context.ContourUsers != null && Context.ContourUsers.Length > 0
                    ? "контур оставлен: на нём работают " + string.Join(", ", Context.ContourUsers)
                    : Context.ContourRemoved ? "контур задачи снесён" : null;
                // Blank parts are dropped before joining. For example, comment "done" plus a
                // removed contour gives "done — контур задачи снесён", and neither part gives an
                // empty string.
                var note = string.Join(" — ", new[] { InitObject.Comment, contourNote }.Where(part => !string.IsNullOrWhiteSpace(part)));

                return new HubTasksHistoryAddInitObject()
                {
                    IssueId = InitObject.Id,
                    Kind = "state",
                    Entries =
                    [
                        new IssueHistoryEntity()
                        {
                            // OldValue is the status read in IssueGet, which is the status before
                            // this process set it to closed.
                            Field = "Status",
                            OldValue = Context.Issue.Status,
                            NewValue = "closed"
                        }
                    ],
                    Comment = note.Length > 0 ? note : null
                };
            },
            GetNextStage = result => Success
        };

        /// <summary>
        /// This stage is reached only through ContourUsersGet, which CloseCheck enters only when
        /// ContourId is non-null, so the null-forgiving Value is backed by that check.
        /// </summary>
        public SubDefinition<HubCommonContoursRemoveInitObject, HubCommonContoursRemoveProcessResult> ContourRemove() => new("Сносим контур задачи")
        {
            GetData = stage => new HubCommonContoursRemoveInitObject()
            {
                ContourId = Context.Issue.ContourId!.Value
            },
            GetNextStage = result =>
            {
                // The flag is set only after the removal sub-process returns, and it is read later
                // by HistoryAdd and Success.
                Context.ContourRemoved = true;
                return IssueClosed;
            }
        };

        public CRUDQuery<IssueEntity> PartsGet() => new CRUDQuery<IssueEntity>("Получаем части")
        {
            GetData = stage =>
            {
                var query = new CRUDQueryRequest();
                // The ids come from the part links. Any id the query does not return is no longer
                // in Parts after this stage and is not checked by CloseCheck.
                query.Filter = QB.Filter("And", QB.Condition("long[]", "Id", "In", Context.Parts.Select(x => x.Id).ToArray()));
                return query;
            },
            GetNextStage = result =>
            {
                Context.Parts = result.Models;
                return CloseCheck;
            }
        };
    }
}
