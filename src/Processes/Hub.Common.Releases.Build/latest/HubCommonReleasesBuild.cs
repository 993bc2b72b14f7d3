/*
 * Builds a release candidate as a chain of stages: each method returns a stage definition whose
 * next-stage callback names the stage that follows. The tasks are loaded and checked, a version is
 * chosen, a release branch is created from master or dev, and each queued task branch is merged
 * into it one at a time. The stages share state only through Context: TaskQueue is used up by
 * TaskMergeNext, CurrentTask stays set across a merge conflict, and RejectCode and RejectMessage
 * are filled before each jump to Reject. Updates to the release record are filtered on its Status,
 * and a LimitReached failure is read as the release having left that status.
 */
using CRUD.Core.Contract;
using CRUD.Models.AdapterImage;
using CRUD.Models.Issue;
using CRUD.Models.Release;
using Events;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using Newtonsoft.Json.Linq;
using static ELTATIX.Script.Helpers.QB;
using System.Linq;

namespace ELTATIX.Sources.PROCESS
{
	public partial class HubCommonReleasesBuild: BaseTypedProcess<HubCommonReleasesBuildInitObject, HubCommonReleasesBuildContext, HubCommonReleasesBuildProcessResult>, IProcessScript
	{
        #region Функции этапов

        #region #stage . TasksGet

        /// <summary>
        /// Loads the issues named in Context.TaskIds and rejects the run before any branch work
        /// unless the set is complete and consistent. On success it prepares the merge queue and
        /// the repository list that later stages use.
        /// </summary>
        public CRUDQuery<IssueEntity> TasksGet() 
        {
            var stage = new CRUDQuery<IssueEntity>("Получаем задачи релиза")
            {
                GetData = stage => new CRUDQueryRequest()
                {
                    Filter = Filter("And", Condition("long[]", "Id", "In", Context.TaskIds)),
                },
                GetNextStage = result => () =>
                {
                    Context.Tasks = result.Models;

                    // Ids that were requested but not returned by the query; an id repeated in
                    // TaskIds still appears here only if it was not found.
                    var unknownIds = Context.TaskIds.Where(id => Context.Tasks.All(t => t.Id != id)).ToArray();
                    if (unknownIds.Length > 0)
                    {
                        Error = SALError.Create("ReleaseTasksUnknown", $"Задачи не найдены: {string.Join(", ", unknownIds)}");
                        // Each rejection in this stage copies the error into RejectCode and
                        // RejectMessage before returning Reject.
                        Context.RejectCode = Error.Code;
                        Context.RejectMessage = Error.Message;
                        return Reject;
                    }

                    // Every task must belong to this project, have status done and have a branch,
                    // because TaskMerge later merges that branch.
                    var notReady = Context.Tasks.Where(t => t.ProjectId != Context.ProjectId || t.Status != "done" || string.IsNullOrEmpty(t.Branch)).ToArray();
                    if (notReady.Length > 0)
                    {
                        Error = SALError.Create("ReleaseTasksNotReady", $"В релиз идут только задачи проекта в статусе done: {string.Join(", ", notReady.Select(t => $"#{t.Id} ({t.Status})"))}");
                        Context.RejectCode = Error.Code;
                        Context.RejectMessage = Error.Message;
                        return Reject;
                    }

                    // hotfix-задача — от master; обычные задачи — от dev.
                    // В одном кандидате обе природы вместе не собираются:
                    // ветка кандидата создаётся от одной базы.
                    var hotfixCount = Context.Tasks.Count(t => t.Kind == "hotfix");
                    // Only a mix is rejected: all hotfixes gives base master, and no hotfixes
                    // gives dev. For example, 2 hotfixes among 3 tasks is rejected, while 3 of 3
                    // passes.
                    if (hotfixCount > 0 && hotfixCount < Context.Tasks.Length)
                    {
                        Error = SALError.Create("ReleaseTasksMixed", "Хотфиксы (от master) и обычные задачи (от dev) в один релиз не собираются");
                        Context.RejectCode = Error.Code;
                        Context.RejectMessage = Error.Message;
                        return Reject;
                    }
                    Context.TasksBase = hotfixCount > 0 ? "master" : "dev";

                    // One JSON snapshot per task, in query order. TaskMergeNext removes the head
                    // each time, so the queue empties as merges proceed. Missing repositories
                    // become an empty array so that TaskMerge can always read them.
                    Context.TaskQueue = new JArray(Context.Tasks.Select(t => JObject.FromObject(new
                    {
                        Id = t.Id,
                        Branch = t.Branch,
                        Repositories = t.Repositories ?? new JArray(),
                    })));

                    // Union of all task repositories with duplicates removed; a task without
                    // repositories adds nothing. This limits where the release branch is created
                    // and decides which adapters count as rebuilt.
                    Context.CodeRepositories = Context.Tasks
                        .SelectMany(t => ((JArray)t.Repositories)?.ToObject<string[]>() ?? new string[0])
                        .Distinct().ToArray();

                    // Адаптеры, которые текущий релиз не пересобирает (нет задачи в нужном репо), должны иметь текущую версию.
                    var unresolved = Context.Adapters
                        .Where(a => string.IsNullOrWhiteSpace(a.CurrentVersion)
                            && !((JArray)a.Repositories).ToObject<string[]>().Any(r => Context.CodeRepositories.Contains(r)))
                        .Select(a => a.Name).ToArray();
                    // An adapter is unresolved when it has no current version and none of its
                    // repositories is in CodeRepositories. For example, an adapter in repo a with
                    // an empty version fails if the tasks touch only repo b, but passes once some
                    // task touches a.
                    if (unresolved.Length > 0)
                    {
                        Error = SALError.Create("AdapterVersionMissing",
                            $"Нет текущей версии у адаптеров, которые релиз не пересобирает: {string.Join(", ", unresolved)} — заполните в Servers → Code → Images");
                        Context.RejectCode = Error.Code;
                        Context.RejectMessage = Error.Message;
                        return Reject;
                    }

                    return VersionResolve;
                },
            };

            return stage;
        }

        #endregion
        #region #stage . VersionResolve

        /// <summary>
        /// Sets Context.Version and decides whether this run builds a branch at all.
        /// </summary>
        public TransformDefinition VersionResolve()
        {
            var stage = new TransformDefinition("Версия релиза")
            {
                GetNextStage = () =>
                {
                    // An explicitly requested version wins, and LastVersion is not parsed.
                    if (Context.RequestedVersion != null)
                        Context.Version = Context.RequestedVersion;
                    else
                    {
                        var last = System.Version.Parse(Context.LastVersion);
                        var hasFeature = Context.Tasks is { Length: > 0 } && Context.Tasks.Any(t => t.Kind == "feature");
                        // A feature task bumps the minor part and resets the patch; otherwise only
                        // the patch is bumped. LastVersion 2.3.5 gives 2.4.0 or 2.3.6. For 2.3 the
                        // Build part is -1, Max turns it into 0, and the result is 2.3.1.
                        Context.Version = hasFeature
                            ? $"{last.Major}.{last.Minor + 1}.0"
                            : $"{last.Major}.{last.Minor}.{System.Math.Max(last.Build, 0) + 1}";
                    }

                    // Without task ids there is nothing to merge, so branch creation and the merge
                    // loop are skipped.
                    if (Context.TaskIds is { Length: > 0 })
                    {
                        Context.BuildBranch = $"rel/{Context.Version}";
                        return ReleaseBranchCreate;
                    }
                    // Запуск без задач: новую ветку не создаём
                    return PermissionsBundleGate;
                },
            };

            return stage;
        }

        #endregion
        #region #stage . ReleaseBranchCreate

        /// <summary>
        /// Runs the branch-creation subprocess for BuildBranch from TasksBase, limited to the
        /// tasks' repositories.
        /// </summary>
        public SubDefinition<HubCommonReleasesBranchesCreateInitObject, HubCommonReleasesBranchesCreateProcessResult> ReleaseBranchCreate()
        {
            var stage = new SubDefinition<HubCommonReleasesBranchesCreateInitObject, HubCommonReleasesBranchesCreateProcessResult>("Ветка релиза от базы")
            {
                GetData = stage => new HubCommonReleasesBranchesCreateInitObject()
                {
                    ProjectId = Context.ProjectId,
                    Name = Context.BuildBranch,
                    From = Context.TasksBase,
                    CodeRepositories = Context.CodeRepositories,
                },
                GetNextStage = result => () =>
                {
                    // Записываем только ветки, созданные этим запуском
                    Context.CreatedBranches = new JArray(result.Layers
                        .Where(b => (string)b["Status"] == "created")
                        .Select(b => JObject.FromObject(new { Kind = (string)b["Kind"], Layer = (string)b["Name"], Branch = Context.BuildBranch })));

                    // Only layers reported with Status created are recorded; layers with any other
                    // status are left out of CreatedBranches.
                    return (Func<IStageDefinition>)BranchesRecord;
                },
            };

            // Any subprocess failure rejects the run with the subprocess's own error code and
            // message.
            stage.GetNextErrorStage = () =>
            {
                Context.RejectCode = Error.Code;
                Context.RejectMessage = Error.Message;
                return Reject;
            };

            return stage;
        }

        #endregion
        #region #stage . BranchesRecord

        /// <summary>
        /// Writes CreatedBranches into the release's Branches, but only while its Status is still
        /// candidate.
        /// </summary>
        public CRUDUpdate<ReleaseEntity> BranchesRecord()
        {
            var stage = new CRUDUpdate<ReleaseEntity>("Ветки попытки в кандидата")
            {
                GetData = stage => CRUDPatch.Of<ReleaseEntity>(Context.ReleaseId)
                    .Set(x => x.Branches, Context.CreatedBranches)
                    .When(Filter("And", Condition("string", "Status", "Equal", "candidate"))),

                GetNextStage = result => TaskMergeNext,
            };

            stage.GetNextErrorStage = () =>
            {
                // Only LimitReached, which this stage reads as the candidate filter not matching,
                // becomes a ReleaseNotCandidate rejection; any other code returns null instead of
                // a stage.
                if (Error.Code != "LimitReached") return null;

                Error = SALError.Create("ReleaseNotCandidate", $"Релиз #{Context.ReleaseId} перестал быть кандидатом");
                Context.RejectCode = Error.Code;
                Context.RejectMessage = Error.Message;
                return Reject;
            };

            return stage;
        }

        #endregion
        #region #stage . TaskMergeNext

        public TransformDefinition TaskMergeNext()
        {
            var stage = new TransformDefinition("Следующая задача в ветку релиза")
            {
                GetNextStage = () =>
                {
                    // JArray.First is null on an empty queue, so CurrentTask becomes null and the
                    // loop ends. Otherwise the head is kept in CurrentTask and removed from the
                    // queue, so each task is taken once.
                    Context.CurrentTask = (JObject)Context.TaskQueue.First;
                    Context.TaskQueue.First?.Remove();

                    return Context.CurrentTask is not null ? TaskMerge : PermissionsBundleGate;
                },
            };

            return stage;
        }

        #endregion
        #region #stage . TaskMerge

        /// <summary>
        /// Merges CurrentTask's branch into the release branch in that task's repositories only; on
        /// success it loops back to TaskMergeNext for the next task.
        /// </summary>
        public SubDefinition<HubCommonReleasesMergeInitObject, HubCommonReleasesMergeProcessResult> TaskMerge()
        {
            var stage = new SubDefinition<HubCommonReleasesMergeInitObject, HubCommonReleasesMergeProcessResult>("Вливаем ветку задачи")
            {
                GetData = stage => new HubCommonReleasesMergeInitObject()
                {
                    ProjectId = Context.ProjectId,
                    From = (string)Context.CurrentTask["Branch"],
                    To = Context.BuildBranch,
                    Base = Context.TasksBase,
                    CodeRepositories = Context.CurrentTask["Repositories"].ToObject<string[]>(),
                    CodeCreate = true,
                },
                GetNextStage = result => TaskMergeNext,
            };

            stage.GetNextErrorStage = () =>
            {
                // A merge conflict does not end the run. It records the task, both branches, a UTC
                // timestamp and the error's ConflictTargets property, then moves to
                // ConflictRecord. Any other error rejects.
                if (Error.Code == "MergeConflict")
                {
                    Context.Conflict = new JObject
                    {
                        ["TaskId"] = Context.CurrentTask["Id"],
                        ["Branch"] = Context.CurrentTask["Branch"],
                        ["ReleaseBranch"] = Context.BuildBranch,
                        ["At"] = System.DateTime.UtcNow,
                        ["Targets"] = Error.Properties["ConflictTargets"],
                    };
                    return ConflictRecord;
                }

                Context.RejectCode = Error.Code;
                Context.RejectMessage = Error.Message;
                return Reject;
            };

            return stage;
        }

        #endregion

        #region #stage . ConflictRecord

        /// <summary>
        /// Marks the release as conflict and stores the conflict details. The candidate filter
        /// makes a release that has already left candidate reject the run rather than be
        /// overwritten.
        /// </summary>
        public CRUDUpdate<ReleaseEntity> ConflictRecord()
        {
            var stage = new CRUDUpdate<ReleaseEntity>("Конфликт — в карточку релиза")
            {
                GetData = stage => CRUDPatch.Of<ReleaseEntity>(Context.ReleaseId)
                    .Set(x => x.Status, "conflict")
                    .Set(x => x.Conflict, Context.Conflict)
                    .When(Filter("And", Condition("string", "Status", "Equal", "candidate"))),

                GetNextStage = result => ConflictWait,
            };

            stage.GetNextErrorStage = () =>
            {
                // Same handling as BranchesRecord: LimitReached means the candidate filter did not
                // match.
                if (Error.Code != "LimitReached") return null;

                Error = SALError.Create("ReleaseNotCandidate", $"Релиз #{Context.ReleaseId} перестал быть кандидатом");
                Context.RejectCode = Error.Code;
                Context.RejectMessage = Error.Message;
                return Reject;
            };

            return stage;
        }

        #endregion
        #region #stage . ConflictWait

        /// <summary>
        /// Pauses the run until a HubReleasesConflictResolvedEvent keyed by this ReleaseId arrives,
        /// then continues at ConflictResolved.
        /// </summary>
        public WaitDefinition<HubReleasesConflictResolvedEvent> ConflictWait()
        {
            return new WaitDefinition<HubReleasesConflictResolvedEvent>("Ждём решения конфликта")
            {
                GetData = ReleaseId,
                GetNextStage = ConflictResolved,
            };
        }

        #endregion
        #region #stage . ConflictClear

        /// <summary>
        /// Returns the release from conflict to candidate, clears the stored conflict and goes back
        /// to TaskMerge. CurrentTask was not advanced, so the task that conflicted is merged again
        /// rather than the next one in the queue.
        /// </summary>
        public CRUDUpdate<ReleaseEntity> ConflictClear()
        {
            var stage = new CRUDUpdate<ReleaseEntity>("Конфликт решён — сборка продолжается")
            {
                GetData = stage =>
                {
                    // NullHandling is switched on before building the patch that assigns null to
                    // Conflict.
                    stage.NullHandling = true;

                    return CRUDPatch.Of<ReleaseEntity>(Context.ReleaseId)
                        .Set(x => x.Status, "candidate")
                        .Set(x => x.Conflict, null)
                        .When(Filter("And", Condition("string", "Status", "Equal", "conflict")));
                },

                GetNextStage = result => TaskMerge,
            };

            stage.GetNextErrorStage = () =>
            {
                // Here the filter expects Status conflict, so LimitReached means the release is no
                // longer paused on a conflict, and the run is rejected.
                if (Error.Code != "LimitReached") return null;

                Error = SALError.Create("ReleaseNotCandidate", $"Релиз #{Context.ReleaseId} уже не на паузе конфликта");
                Context.RejectCode = Error.Code;
                Context.RejectMessage = Error.Message;
                return Reject;
            };

            return stage;
        }

        #endregion

        #endregion
	}
}
