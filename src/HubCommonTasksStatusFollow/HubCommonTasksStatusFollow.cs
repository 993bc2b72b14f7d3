/*
 * Propagates a task's status change to its parts. It logs the change on the task, finds issues
 * linked to it as part_of, loads those not rejected, closed or already at the new status, then
 * sets each one's status (and release, when given) and logs that as well. Stages pass control
 * through GetNextStage delegates and share state through Context. PartNext walks PartQueue one
 * part at a time, cycling through PartUpdate and PartHistoryAdd until the queue is empty, and then
 * Success reports the ids of the loaded parts.
 */
using CRUD.Core.Contract;
using CRUD.Models.Issue;
using CRUD.Models.IssueHistory;
using CRUD.Models.IssueLink;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Common.Tasks.Status.Follow")]
    public class HubCommonTasksStatusFollow : BaseTypedProcess<HubCommonTasksStatusFollowInitObject, HubCommonTasksStatusFollowContext, HubCommonTasksStatusFollowProcessResult>, IProcessScript
    {
        public HubCommonTasksStatusFollow(JToken initObject, JObject session)
            : base(initObject, session)
        { }

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            var definition = new StartDefinition(nameof(Start));
            // The task's own history entry is written first, before any part is read or changed.
            definition.GetNextStage = () => HistoryAdd;
            return definition;
        }

        public EndDefinition Failed()
        {
            var definition = new EndDefinition(nameof(Failed));
            // End stage that returns a failure result carrying Error.
            definition.GetData = (stage) => FailedResult(Error);
            return definition;
        }

        public EndDefinition Success()
        {
            var definition = new EndDefinition(nameof(Success));
            definition.GetData = (stage) => SuccessResult<HubCommonTasksStatusFollowProcessResult>(new()
            {
                Parts = Context.Parts.Select(x => x.Id).ToArray()
            });
            return definition;
        }

        public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> HistoryAdd()
        {
            return new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Журнал задачи")
            {
                GetData = (stage) =>
                {
                    var args = new HubTasksHistoryAddInitObject();
                    args.IssueId = InitObject.IssueId;
                    args.Kind = "state";
                    args.Entries = new[]
                    {
                        new IssueHistoryEntity()
                        {
                            Field = "Status",
                            OldValue = InitObject.OldStatus,
                            NewValue = InitObject.Status
                        }
                    };
                    args.Comment = InitObject.Comment;
                    return args;
                },
                GetNextStage = (result) => PartLinksGet
            };
        }

        public CRUDQuery<IssueLinkEntity> PartLinksGet()
        {
            var stage = new CRUDQuery<IssueLinkEntity>("Части задачи");

            stage.GetData = (stage) =>
            {
                return new CRUDQueryRequest()
                {
                    Filter = QB.Filter("And",
                        QB.Condition("long", nameof(IssueLinkEntity.ToId), "Equal", InitObject.IssueId),
                        QB.Condition("string", nameof(IssueLinkEntity.Kind), "Equal", "part_of")
                    )
                };
            };

            stage.GetNextStage = (result) =>
            {
                Context.PartIds = result.Models.Select(x => x.FromId).ToArray();
                // Assigned here so that Success can select over Parts even when PartsGet is
                // skipped.
                Context.Parts = Array.Empty<IssueEntity>();

                // With no linked parts there is nothing to load or update.
                if (Context.PartIds.Length == 0)
                {
                    return Success;
                }

                return PartsGet;
            };

            return stage;
        }

        public CRUDQuery<IssueEntity> PartsGet()
        {
            var stage = new CRUDQuery<IssueEntity>("Получаем части");

            stage.GetData = (stage) =>
            {
                return new CRUDQueryRequest()
                {
                    Filter = QB.Filter("And",
                        QB.Condition("long[]", nameof(IssueEntity.Id), "In", Context.PartIds),
                        QB.Condition("string[]", nameof(IssueEntity.Status), "NotIn", new[] { "rejected", "closed", InitObject.Status })
                    )
                };
            };

            stage.GetNextStage = (result) =>
            {
                Context.Parts = result.Models;
                // PartQueue starts as the same array as Parts. PartNext replaces PartQueue with a
                // new array instead of changing it, so Parts keeps every loaded part for the
                // result.
                Context.PartQueue = Context.Parts;

                return PartNext;
            };

            return stage;
        }

        public TransformDefinition PartNext()
        {
            var stage = new TransformDefinition("Следующая часть");

            stage.GetNextStage = () =>
            {
                // FirstOrDefault gives null once the queue is empty, which ends the loop. With
                // queue [A,B], Part becomes A and the queue [B]; then B and []; then null leads to
                // Success.
                Context.Part = Context.PartQueue.FirstOrDefault();
                Context.PartQueue = Context.PartQueue.Skip(1).ToArray();

                if (Context.Part == null)
                {
                    return Success;
                }

                return PartUpdate;
            };

            return stage;
        }

        public CRUDUpdate<IssueEntity> PartUpdate()
        {
            var stage = new CRUDUpdate<IssueEntity>("Статус части");

            stage.GetData = (stage) =>
            {
                var patch = CRUDPatch.Of<IssueEntity>(Context.Part.Id)
                    .Set(x => x.Status, InitObject.Status);

                // Without a ReleaseId the patch omits that field and sets only the status.
                if (InitObject.ReleaseId.HasValue)
                {
                    patch = patch.Set(x => x.ReleaseId, InitObject.ReleaseId);
                }

                return patch;
            };

            stage.GetNextStage = (result) => PartHistoryAdd;

            return stage;
        }

        public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> PartHistoryAdd()
        {
            return new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Журнал части")
            {
                GetData = (stage) =>
                {
                    var args = new HubTasksHistoryAddInitObject();
                    args.IssueId = Context.Part.Id;
                    args.Kind = "state";
                    args.Entries = new[]
                    {
                        new IssueHistoryEntity()
                        {
                            Field = "Status",
                            OldValue = Context.Part.Status,
                            NewValue = InitObject.Status
                        }
                    };
                    // With IssueId 42 and Comment "done", this gives "вместе с #42: done"; a blank
                    // or whitespace comment gives just "вместе с #42".
                    args.Comment = $"вместе с #{InitObject.IssueId}{(String.IsNullOrWhiteSpace(InitObject.Comment) ? "" : ": " + InitObject.Comment)}";
                    return args;
                },
                GetNextStage = (result) => PartNext
            };
        }
    }
}
