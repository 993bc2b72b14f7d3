/*
 * Applies a partial edit to one task (an IssueEntity) and records which fields changed. The
 * process reads the task with its version, then compares each requested field with the stored
 * value to build a list of changes. When nothing differs, it ends in Success without writing
 * anything. Otherwise it patches only the changed fields, guarded by the version the caller
 * supplied, and then runs the Hub.Tasks.History.Add sub-process with the same list. The shared
 * Context carries the task, its version and the changes from one stage to the next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json.Linq;
using CRUD.Core.Contract;
using CRUD.Models.Issue;
using CRUD.Models.IssueHistory;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Id picks the task and ExpectedVersion is the version the caller last saw; a null field means
    /// that field is left as it is.
    /// </summary>
    public class HubTasksUpdateInitObject
    {
        public long Id { get; set; }
        public long ExpectedVersion { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Kind { get; set; }
        public long? AssigneeAuthId { get; set; }
        public long? ReviewerAuthId { get; set; }
    }

    /// <summary>
    /// IssueGet fills Issue and Version, and IssueUpdate replaces them after a write; PrepareData
    /// sets Changes, which IssueUpdate, HistoryAdd and Success then read.
    /// </summary>
    public class HubTasksUpdateContext
    {
        public IssueEntity Issue { get; set; }
        public IssueHistoryEntity[] Changes { get; set; }
        public long? Version { get; set; }
    }

    public class HubTasksUpdateProcessResult
    {
        public IssueEntity Issue { get; set; }
        public long? Version { get; set; }
        /// <summary>
        /// Changed is true only when at least one field differed; Issue and Version then come from
        /// the update rather than from the first read.
        /// </summary>
        public bool Changed { get; set; }
    }

    public class HubTasksUpdateErrors
    {
        [Description("Задачи нет — удалена или ссылка устарела")]
        public const string TaskNotFound = "TaskNotFound";

        [Description("Задачу правили после того, как её открыли")]
        public const string VersionConflict = "VersionConflict";
    }

    [Process("Hub.Tasks.Update")]
    public class HubTasksUpdate : BaseTypedProcess<HubTasksUpdateInitObject, HubTasksUpdateContext, HubTasksUpdateProcessResult>, IProcessScript
    {
        public HubTasksUpdate(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            var start = new StartDefinition("Start");
            start.GetNextStage = () => IssueGet;
            return start;
        }

        public EndDefinition Failed()
        {
            var endDefinition = new EndDefinition("Failed");
            endDefinition.GetData = stage => FailedResult(Error);
            return endDefinition;
        }

        public EndDefinition Success()
        {
            var endDefinition = new EndDefinition("Success");
            endDefinition.GetData = stage => SuccessResult(new HubTasksUpdateProcessResult
            {
                Issue = Context.Issue,
                Version = Context.Version,
                Changed = Context.Changes.Length > 0
            });
            return endDefinition;
        }

        public CRUDGet<IssueEntity> IssueGet()
        {
            var stageDefinition = new CRUDGet<IssueEntity>("Получаем задачу");
            stageDefinition.GetData = stage => new CRUDGetRequest
            {
                Id = InitObject.Id,
                WithVersion = true
            };
            stageDefinition.GetNextStage = result =>
            {
                Context.Issue = result.Model;
                Context.Version = result.Version;
                return PrepareData;
            };
            stageDefinition.GetNextErrorStage = () =>
            {
                // если задачи нет — понятная ошибка
                if (Error.Code == "EntityNotFound")
                {
                    Error = SAL.Abstractions.SALError.Create(HubTasksUpdateErrors.TaskNotFound, $"Задачи #{InitObject.Id} нет");
                    return Failed;
                }
                return null;
            };
            return stageDefinition;
        }

        public TransformDefinition PrepareData()
        {
            var stageDefinition = new TransformDefinition("Что изменилось");
            stageDefinition.GetNextStage = () =>
            {
                // считаем дельту: какие поля реально отличаются от текущих
                var changes = new List<IssueHistoryEntity>();
                Track(changes, "Title", Context.Issue.Title, InitObject.Title);
                Track(changes, "Description", Context.Issue.Description, InitObject.Description);
                Track(changes, "Kind", Context.Issue.Kind, InitObject.Kind);
                // Ids are compared as strings: a stored 5 against a requested 7 gives "5" and "7",
                // so the entry records OldValue "5" and NewValue "7", and IssueUpdate parses the
                // new value back to a number.
                Track(changes, "AssigneeAuthId", Context.Issue.AssigneeAuthId?.ToString(), InitObject.AssigneeAuthId?.ToString());
                Track(changes, "ReviewerAuthId", Context.Issue.ReviewerAuthId?.ToString(), InitObject.ReviewerAuthId?.ToString());

                Context.Changes = changes.ToArray();

                // ничего не поменялось — писать нечего
                if (Context.Changes.Length == 0)
                    return Success;

                return IssueUpdate;
            };
            return stageDefinition;
        }

        public CRUDUpdate<IssueEntity> IssueUpdate()
        {
            var stageDefinition = new CRUDUpdate<IssueEntity>("Пишем правку");
            stageDefinition.GetData = stage =>
            {
                // The guard uses the caller's ExpectedVersion, not Context.Version, so an edit
                // made after the caller opened the task still causes a conflict even if it
                // happened before IssueGet. WithVersion makes the result carry the new version.
                var patch = CRUDPatch.Of<IssueEntity>(InitObject.Id).ExpectedVersion(InitObject.ExpectedVersion).WithVersion();

                // Set — только те поля, что реально поменяли; прочее патч не трогает
                foreach (var change in Context.Changes)
                {
                    switch (change.Field)
                    {
                        case "Title":
                            patch.Set(x => x.Title, change.NewValue);
                            break;
                        case "Description":
                            patch.Set(x => x.Description, change.NewValue);
                            break;
                        case "Kind":
                            patch.Set(x => x.Kind, change.NewValue);
                            break;
                        case "AssigneeAuthId":
                            // NewValue is never null here because Track skips null requests, so
                            // Parse receives the decimal text that ToString produced.
                            patch.Set(x => x.AssigneeAuthId, long.Parse(change.NewValue));
                            break;
                        case "ReviewerAuthId":
                            patch.Set(x => x.ReviewerAuthId, long.Parse(change.NewValue));
                            break;
                        default:
                            // Only the five field names that PrepareData passes to Track can reach
                            // this switch.
                            throw new InvalidOperationException($"Правка задачи: поле {change.Field} не предусмотрено");
                    }
                }

                return patch;
            };
            stageDefinition.GetNextStage = result =>
            {
                Context.Issue = result.Model;
                Context.Version = result.Version;
                return HistoryAdd;
            };
            stageDefinition.GetNextErrorStage = () =>
            {
                // другой пользователь успел поправить — спорить незачем
                if (Error.Code == "VersionConflict")
                    return Failed;
                return null;
            };
            return stageDefinition;
        }

        public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> HistoryAdd()
        {
            // Runs only after a successful write, with the same Changes array and Kind "field";
            // its result is ignored and the process moves on to Success.
            return new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Пишем журнал")
            {
                GetData = stage => new HubTasksHistoryAddInitObject
                {
                    IssueId = InitObject.Id,
                    Kind = "field",
                    Entries = Context.Changes
                },
                GetNextStage = result => Success
            };
        }

        // фиксируем правку только если значение реально поменялось
        private static void Track(List<IssueHistoryEntity> changes, string field, string before, string after)
        {
            // For example, Title "A" to "A" adds nothing, a null Title adds nothing, and "A" to
            // "B" adds one entry.
            if (after != null && after != before)
                changes.Add(new IssueHistoryEntity { Field = field, OldValue = before, NewValue = after });
        }
    }
}
