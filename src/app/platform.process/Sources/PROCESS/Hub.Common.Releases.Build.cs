/*
 * Runs a release build as a chain of stages: each handler stores what it learned in Context and
 * returns the next stage to run. Layer ids from the project layers select the non-dynamic layers
 * that have a repo. Then the requested tasks are checked and queued, or, for a release without
 * tasks, a requested branch is required. A version is chosen; with tasks, a rel/ branch is created
 * from dev or master, recorded on the release, and each task branch is merged into it in turn,
 * pausing on a merge conflict until an event resolves it. A permissions check over the bundle
 * layers follows, then a lookup of dynamic layers. Every release patch is guarded by the status it
 * expects, and every reject path fills RejectCode and RejectMessage before returning Reject.
 */
using Events;
using CRUD.Core.Contract;
using CRUD.Models.Issue;
using CRUD.Models.Layer;
using CRUD.Models.ProjectLayer;
using CRUD.Models.Release;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using System;
using System.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
namespace ELTATIX.Sources.PROCESS
{
    public partial class HubCommonReleasesBuild : BaseTypedProcess<HubCommonReleasesBuildInitObject, HubCommonReleasesBuildContext, HubCommonReleasesBuildProcessResult>, IProcessScript
    {
        Func<IStageDefinition> ProjectLayersGet(CRUDPageResult<ProjectLayerEntity> result)
        {
            // LayerIds is kept in Context because the non-dynamic query here and the dynamic layer
            // query later both filter on it.
            Context.LayerIds = result.Models.Select(x => x.LayerId).ToArray();

            return LayersGet;
        }

        /// <summary>
        /// Keeps only layers from LayerIds whose Kind is not "dynamic" and whose Repo is not empty;
        /// dynamic layers are queried separately after the permissions gate.
        /// </summary>
        CRUDQueryRequest LayersGet(CRUDData stage) => new CRUDQueryRequest
        {
            Filter = QB.Filter(
                "And",
                QB.Condition("long[]", "Id", "In", Context.LayerIds),
                QB.Condition("string", "Kind", "NotEqual", "dynamic"),
                QB.Condition("string", "Repo", "NotEqual", "")
            )
        };

        Func<IStageDefinition> LayersGet(CRUDPageResult<LayerEntity> result)
        {
            Context.Layers = result.Models;

            // A non-empty TaskIds means the release merges tasks into a new branch; otherwise it
            // must be built from an existing branch named in RequestedBranch.
            if (Context.TaskIds != null && Context.TaskIds.Length > 0)
                return TasksGet;

            if (string.IsNullOrWhiteSpace(Context.RequestedBranch))
            {
                Error = SALError.Create("ReleaseBranchMissing", "Релиз без задач собирается из готовой ветки — ветка не указана");

                Context.RejectCode = Error.Code;
                Context.RejectMessage = Error.Message;

                return Reject;
            }

            return VersionResolve;
        }

        CRUDQueryRequest TasksGet(CRUDData stage) => new CRUDQueryRequest
        {
            Filter = QB.Filter(
                "And",
                QB.Condition("long[]", "Id", "In", Context.TaskIds)
            )
        };

        Func<IStageDefinition> TasksGet(CRUDPageResult<IssueEntity> result)
        {
            Context.Tasks = result.Models;

            // Lists requested ids with no loaded task, e.g. TaskIds [5, 7] with only task 5
            // returned gives "7" in the reject message.
            var UNKNOWN = Context.TaskIds.Where(x => Context.Tasks.All(t => t.Id != x)).ToArray();

            if (UNKNOWN.Length != 0)
            {
                Error = SALError.Create("ReleaseTasksUnknown", "Задачи не найдены: " + string.Join(", ", UNKNOWN));

                Context.RejectCode = Error.Code;
                Context.RejectMessage = Error.Message;

                return Reject;
            }

            // Despite its name, ELIGIBLE holds the tasks that fail the check: those from another
            // project, not in status "done", or without a branch.
            var ELIGIBLE = Context.Tasks.Where(t => t.ProjectId != Context.ProjectId || t.Status != "done" || string.IsNullOrEmpty(t.Branch)).ToArray();

            if (ELIGIBLE.Length != 0)
            {
                Error = SALError.Create("ReleaseTasksNotReady", "В релиз идут только задачи проекта в статусе done: " + string.Join(", ", ELIGIBLE.Select(t => $"#{t.Id} ({t.Status})")));

                Context.RejectCode = Error.Code;
                Context.RejectMessage = Error.Message;

                return Reject;
            }

            // Hotfixes must be all or none. For example, 1 hotfix among 3 tasks satisfies 0 < 1 <
            // 3 and is rejected, while 3 of 3 selects master as the base.
            var HOTFIXES = Context.Tasks.Count(t => t.Kind == "hotfix");

            if (HOTFIXES > 0 && HOTFIXES < Context.Tasks.Length)
            {
                Error = SALError.Create("ReleaseTasksMixed", "Хотфиксы (от master) и обычные задачи (от dev) в один релиз не собираются");

                Context.RejectCode = Error.Code;
                Context.RejectMessage = Error.Message;

                return Reject;
            }

            Context.TasksBase = HOTFIXES > 0 ? "master" : "dev";

            // The queue holds only Id, Branch and Repositories. A null Repositories becomes an
            // empty array, so the later ToObject<string[]> in TaskMerge gets an empty list rather
            // than null.
            Context.TaskQueue = new JArray(Context.Tasks.Select(t => JObject.FromObject(new { Id = t.Id, Branch = t.Branch, Repositories = t.Repositories ?? new JArray() })));

            // This is the distinct union of task repositories, e.g. [api, web] and [web] give
            // [api, web]; tasks with null repositories add nothing.
            Context.CodeRepositories = Context.Tasks
                .SelectMany(t => ((JToken)t.Repositories)?.ToObject<string[]>() ?? new string[0])
                .Distinct().ToArray();

            // Rejects when an adapter has no CurrentVersion and none of its repositories is
            // rebuilt by these tasks. This check runs only on the task path.
            var STALE = Context.Adapters
                .Where(a => string.IsNullOrWhiteSpace(a.CurrentVersion) && !((JToken)a.Repositories).ToObject<string[]>().Any(r => Context.CodeRepositories.Contains(r)))
                .Select(a => a.Name).ToArray();

            if (STALE.Length != 0)
            {
                Error = SALError.Create("AdapterVersionMissing", "Нет текущей версии у адаптеров, которые релиз не пересобирает: " + string.Join(", ", STALE) + " — заполните в Servers → Code → Images");

                Context.RejectCode = Error.Code;
                Context.RejectMessage = Error.Message;

                return Reject;
            }

            return VersionResolve;
        }

        Func<IStageDefinition> VersionResolveRun()
        {
            // An explicit RequestedVersion wins. Otherwise the next version is derived from
            // LastVersion, and the task check guards the path where Tasks was never loaded.
            if (Context.RequestedVersion != null)
                Context.Version = Context.RequestedVersion;
            else
            {
                var V = Version.Parse(Context.LastVersion);
                var F = Context.Tasks != null && Context.Tasks.Length > 0 && Context.Tasks.Any(t => t.Kind == "feature");

                // Any feature task bumps minor, e.g. 1.4.7 to 1.5.0; otherwise build is bumped. A
                // two-part 1.4 has Build -1, which Math.Max lifts to 0, giving 1.4.1.
                Context.Version = F
                    ? $"{V.Major}.{V.Minor + 1}.0"           // фича — minor
                    : $"{V.Major}.{V.Minor}.{Math.Max(V.Build, 0) + 1}";    // остальное — build
            }

            // Only the task path creates a rel/<version> branch and merges into it; the branch
            // path skips straight to the permissions gate.
            if (Context.TaskIds != null && Context.TaskIds.Length > 0)
            {
                Context.BuildBranch = "rel/" + Context.Version;

                return ReleaseBranchCreate;
            }

            return PermissionsBundleGate;
        }

        HubCommonReleasesBranchesCreateInitObject ReleaseBranchCreate(SubData stage) => new HubCommonReleasesBranchesCreateInitObject
        {
            ProjectId = Context.ProjectId,
            Name = Context.BuildBranch,
            From = Context.TasksBase,
            CodeRepositories = Context.CodeRepositories
        };

        Func<IStageDefinition> ReleaseBranchCreate(HubCommonReleasesBranchesCreateProcessResult result)
        {
            // Only layers reported with State "created" are recorded, each stamped with the build
            // branch name.
            Context.CreatedBranches = new JArray(result.Layers.Where(b => (string)b["State"] == "created").Select(b => JObject.FromObject(new { Kind = (string)b["Kind"], Layer = (string)b["Layer"], Branch = Context.BuildBranch })));

            return BranchesRecord;
        }

        Func<IStageDefinition> ReleaseBranchCreateFailed()
        {
            Context.RejectCode = Error.Code;
            Context.RejectMessage = Error.Message;

            return Reject;
        }

        /// <summary>
        /// The patch applies only while the release is still "candidate".
        /// </summary>
        CRUDUpdateRequest<ReleaseEntity> BranchesRecord(CRUDData stage) => CRUDPatch.Of<ReleaseEntity>((long)Context.ReleaseId)
        .Set(x => x.Branches, Context.CreatedBranches)
        .When(QB.Filter("And",
            QB.Condition("string", "Status", "Equal", "candidate")
        ));

        Func<IStageDefinition> BranchesRecord(CRUDModelResult<ReleaseEntity> result) => TaskMergeNext;

        Func<IStageDefinition> BranchesRecordFailed()
        {
            // LimitReached from the guarded patch is read as the release having left "candidate".
            // Any other code returns null with Error left unchanged.
            if (Error.Code != "LimitReached")
                return null;

            Error = SALError.Create("ReleaseNotCandidate", $"Релиз #{Context.ReleaseId} перестал быть кандидатом");

            Context.RejectCode = Error.Code;
            Context.RejectMessage = Error.Message;

            return Reject;
        }

        Func<IStageDefinition> TaskMergeNextRun()
        {
            // Takes the head of the queue and removes it. On an empty queue First is null, so
            // CurrentTask becomes null and the loop moves on to the permissions gate.
            Context.CurrentTask = (JObject)Context.TaskQueue.First;

            Context.TaskQueue.First?.Remove();

            return Context.CurrentTask != null ? TaskMerge : PermissionsBundleGate;
        }

        HubCommonReleasesMergeInitObject TaskMerge(SubData stage) => new HubCommonReleasesMergeInitObject
        {
            ProjectId = Context.ProjectId,
            From = (string)Context.CurrentTask["Branch"],
            To = Context.BuildBranch,
            Base = Context.TasksBase,
            CodeRepositories = Context.CurrentTask["Repositories"].ToObject<string[]>(),
            CodeCreate = true
        };

        /// <summary>
        /// After each successful merge, the next queued task is taken.
        /// </summary>
        Func<IStageDefinition> TaskMerge(HubCommonReleasesMergeProcessResult result) => TaskMergeNext;

        Func<IStageDefinition> TaskMergeFailed()
        {
            // Only MergeConflict pauses the build. The conflict snapshot keeps the task, both
            // branches, a UTC time and the Targets property from the error; any other merge error
            // rejects.
            if (Error.Code == "MergeConflict")
            {
                Context.Conflict = new JObject
                {
                    ["TaskId"] = Context.CurrentTask["Id"],
                    ["Branch"] = Context.CurrentTask["Branch"],
                    ["ReleaseBranch"] = Context.BuildBranch,
                    ["At"] = DateTime.UtcNow,
                    ["Targets"] = Error.Properties["Targets"]
                };

                return ConflictRecord;
            }

            Context.RejectCode = Error.Code;
            Context.RejectMessage = Error.Message;

            return Reject;
        }

        /// <summary>
        /// Moves the release from "candidate" to "conflict" and stores the snapshot, so it is
        /// visible while the process waits.
        /// </summary>
        CRUDUpdateRequest<ReleaseEntity> ConflictRecord(CRUDData stage) => CRUDPatch.Of<ReleaseEntity>((long)Context.ReleaseId)
        .Set(x => x.Status, "conflict")
        .Set(x => x.Conflict, Context.Conflict)
        .When(QB.Filter("And",
            QB.Condition("string", "Status", "Equal", "candidate")
        ));

        Func<IStageDefinition> ConflictRecord(CRUDModelResult<ReleaseEntity> result) => ConflictWait;

        Func<IStageDefinition> ConflictRecordFailed()
        {
            if (Error.Code != "LimitReached")
                return null;

            Error = SALError.Create("ReleaseNotCandidate", $"Релиз #{Context.ReleaseId} перестал быть кандидатом");

            Context.RejectCode = Error.Code;
            Context.RejectMessage = Error.Message;

            return Reject;
        }

        /// <summary>
        /// The release id as a string is the value this wait stage supplies, tying it to the
        /// release it paused.
        /// </summary>
        string ReleaseId(WaitData stage) => Context.ReleaseId.ToString();

        Func<IStageDefinition> ConflictResolved(HubReleasesConflictResolvedEvent evnt)
        {
            // Only the decision "abort" ends the build; any other decision resumes it.
            if (evnt.Decision == "abort")
            {
                Context.RejectCode = "ReleaseConflictAborted";
                Context.RejectMessage = $"Сборка прервана при конфликте задачи #{Context.Conflict["TaskId"]} ({Context.Conflict["Branch"]})";

                return Reject;
            }

            return ConflictClear;
        }

        CRUDUpdateRequest<ReleaseEntity> ConflictClear(CRUDData stage)
        {
            // NullHandling is switched on only in this stage, which is the one patch that writes
            // null into Conflict.
            stage.NullHandling = true;

            return CRUDPatch.Of<ReleaseEntity>((long)Context.ReleaseId)
                .Set(x => x.Status, "candidate")
                .Set(x => x.Conflict, (JObject)null)
                .When(QB.Filter("And",
                    QB.Condition("string", "Status", "Equal", "conflict")
                ));
        }

        /// <summary>
        /// Returns to TaskMerge, not TaskMergeNext: CurrentTask was already dequeued, so the same
        /// task is merged again.
        /// </summary>
        Func<IStageDefinition> ConflictClear(CRUDModelResult<ReleaseEntity> result) => TaskMerge;

        Func<IStageDefinition> ConflictClearFailed()
        {
            if (Error.Code != "LimitReached")
                return null;

            // Here LimitReached means the release was no longer in "conflict" when the clear was
            // applied.
            Error = SALError.Create("ReleaseNotCandidate", $"Релиз #{Context.ReleaseId} уже не на паузе конфликта");

            Context.RejectCode = Error.Code;
            Context.RejectMessage = Error.Message;

            return Reject;
        }

        /// <summary>
        /// The command payload passes the build branch as Repository, along with the names of the
        /// non-dynamic layers.
        /// </summary>
        object PermissionsBundleGate(CommandData stage) => new { Repository = Context.BuildBranch, Layers = Context.Layers.Select(l => l.Name).ToArray() };

        Func<IStageDefinition> PermissionsBundleGateResult()
        {
            if (!(bool)Result["Success"])
            {
                // At most the first 10 errors are joined with " | " into the reject message, after
                // the list of layer names.
                var DETAILS = ((JArray)Result["Errors"]).Select(x => (string)x).ToArray();

                Error = SALError.Create("PermissionsBundleGate", "Права не собираются по слоям бандла (" + string.Join(", ", Context.Layers.Select(l => l.Name)) + "): " + string.Join(" | ", DETAILS.Take(10)));

                Context.RejectCode = Error.Code;
                Context.RejectMessage = Error.Message;

                return Reject;
            }

            return DynamicLayersGet;
        }

        CRUDQueryRequest DynamicLayersGet(CRUDData stage) => new CRUDQueryRequest
        {
            Filter = QB.Filter(
                "And",
                QB.Condition("long[]", "Id", "In", Context.LayerIds),
                QB.Condition("string", "Kind", "Equal", "dynamic")
            )
        };

        Func<IStageDefinition> DynamicLayersGet(CRUDPageResult<LayerEntity> result)
        {
            Context.DynamicLayers = result.Models.Select(x => x.Name).ToArray();

            // With no dynamic layers, the build goes straight to registering the release.
            if (Context.DynamicLayers.Length == 0)
                return ReleaseRegister;

            return ArtifactsGet;
        }

        /// <summary>
        /// Records the version, branch, Core and the ProcessId from Session, and moves status from
        /// "candidate" to "building".
        /// </summary>
        CRUDUpdateRequest<ReleaseEntity> ReleaseRegister(CRUDData stage) => CRUDPatch.Of<ReleaseEntity>((long)Context.ReleaseId)
            .Set(x => x.Version, Context.Version)
            .Set(x => x.Branch, Context.BuildBranch)
            .Set(x => x.Status, "building")
            .Set(x => x.Core, Context.Core)
            .Set(x => x.ProcessId, (long?)Session["ProcessId"])
            .When(QB.Filter("And",
                    QB.Condition("string", "Status", "Equal", "candidate")
                ));
    }
}
