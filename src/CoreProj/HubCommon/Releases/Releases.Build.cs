/*
 * Closes a release run in stages, where each stage method returns the next stage and the context
 * carries the queues between them. The server operation is patched to succeeded, then each release
 * task is moved to in_release and passed to a status-follow subprocess, one per pass. A second
 * chain checks the layer boundary: artifacts of dynamic layers are grouped and their dependents
 * are fetched one artifact at a time. Dependents outside that dynamic set are collected, then
 * reported as a single rejection, or the run goes on to ReleaseRegister.
 */
using CRUD.Core.Contract;
using CRUD.Models.Artifact;
using CRUD.Models.Project;
using CRUD.Models.ProjectLayer;
using CRUD.Models.Issue;
using CRUD.Models.ServerOperation;
using CRUD.Models.Layer;
using CRUD.Models.AdapterImage;
using CRUD.Models.AdapterRepository;
using CRUD.Models.ProjectRepository;
using CRUD.Models.Release;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using SAL.Abstractions;
using SAL.Schema;
using System.Security.Cryptography;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;
using static ELTATIX.Script.Helpers.QB;
using Definitions = System.Func<ELTATIX.Common.Definitions.Stages.Definitions.IStageDefinition>;

namespace ELTATIX.Sources.PROCESS;

public partial class HubCommonReleasesBuild : BaseTypedProcess<HubCommonReleasesBuildInitObject, HubCommonReleasesBuildContext, HubCommonReleasesBuildProcessResult>, IProcessScript
{
    /// <summary>Операция → succeeded, итог — образы и пакет в реестрах</summary>
    private CRUDUpdateRequest<ServerOperationEntity> ServerOperationSuccess(CRUDData stage)
    {
        // Only status, summary and finish time (UTC) are patched. For project "shop" and version
        // 1.2 the summary starts "shop-app 1.2".
        return CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
            .Set(x => x.Status, "succeeded")
            .Set(x => x.Summary, Context.Project.Name + "-app " + Context.Version + " — образы и пакет в реестрах")
            .Set<DateTime?>(x => x.FinishedAt, DateTime.UtcNow);
    }

    /// <summary>Операция succeeded → задачи релиза в очередь или завершение</summary>
    private Definitions ServerOperationSuccess(CRUDModelResult<ServerOperationEntity> result)
    {
        // Null or empty Tasks skip the queue and finish at once.
        if (Context.Tasks is { Length: > 0 })
        {
            // Each queued entry keeps only Id and Status. That Status is the one before the change
            // and is later sent as OldStatus.
            Context.TaskQueue = new JArray(Context.Tasks.Select(t => JObject.FromObject(new { t.Id, t.Status })));
            return TaskReleaseNext;
        }

        return Success;
    }

    private Definitions TaskReleaseNextCode()
    {
        // Reads the head of the queue, then removes it, so each call consumes one task. On an
        // empty queue First is null, CurrentTask becomes null and the loop ends with Success.
        Context.CurrentTask = (JObject)Context.TaskQueue.First;
        Context.TaskQueue.First?.Remove();
        return Context.CurrentTask != null ? TaskInRelease : Success;
    }

    /// <summary>Задача → in_release с привязкой к релизу</summary>
    private CRUDUpdateRequest<IssueEntity> TaskInRelease(CRUDData stage)
    {
        // Id comes back as a JSON token and is cast to long here.
        return CRUDPatch.Of<IssueEntity>((long)Context.CurrentTask["Id"])
            .Set(x => x.Status, "in_release")
            .Set(x => x.ReleaseId, Context.ReleaseId);
    }

    private Definitions TaskInRelease(CRUDModelResult<IssueEntity> result) => TaskStatusFollow;

    private HubCommonTasksStatusFollowInitObject TaskStatusFollow(SubData stage)
    {
        return new HubCommonTasksStatusFollowInitObject
            { IssueId = (long)Context.CurrentTask["Id"], OldStatus = (string)Context.CurrentTask["Status"],
                Status = "in_release", ReleaseId = Context.ReleaseId,
                Comment = $"релиз {Context.Version} ({Context.BuildBranch})" };
    }

    /// <summary>
    /// After the follow-up subprocess the loop returns for the next queued task.
    /// </summary>
    private Definitions TaskStatusFollow(HubCommonTasksStatusFollowProcessResult result) => TaskReleaseNext;

    /// <summary>Артефакты dynamic-слоёв</summary>
    private CRUDQueryRequest LayerRowsQuery(CRUDData stage)
    {
        return new CRUDQueryRequest
        {
            Filter = Filter("And", Condition("string[]", "Layer", "In", (object)Context.DynamicLayers))
        };
    }

    private Definitions DependentsQuery(CRUDPageResult<ArtifactEntity> result)
    {
        // Rows sharing a project/id pair fall into one group, such as "core/Order", so an artifact
        // is checked once however many rows it has.
        var groups = result.Models.GroupBy(x => x.Project + "/" + x.Id).ToArray();
        Context.DynamicNames = groups.Select(g => g.Key).ToArray();
        Context.DynamicArtifacts = new JArray(groups.Select(g =>
            JObject.FromObject(new { Project = g.First().Project, TypeName = g.First().Id })));
        // Violations starts empty before the per-artifact loop adds to it.
        Context.Violations = new JArray();
        return DependentsNext;
    }

    private Definitions DependentsNextCode()
    {
        // Uses the same consume-the-head pattern as the task queue.
        Context.CurrentArtifact = (JObject)Context.DynamicArtifacts.First;
        Context.DynamicArtifacts.First?.Remove();
        if (Context.CurrentArtifact != null)
            return DependentGet;

        // Violations are judged only once every artifact is checked, so one reject lists them all,
        // joined by "; ".
        if (Context.Violations.Count > 0)
        {
            Error = SALError.Create("ReleaseLayerBoundary",
                $"Артефакты dynamic-слоёв имеют зависимых в релизных слоях: {string.Join("; ", Context.Violations.Select(v => (string)v))}");
            Context.RejectCode = Error.Code;
            Context.RejectMessage = Error.Message;
            return Reject;
        }
        return ReleaseRegister;
    }

    /// <summary>Запрос всех зависимых текущего артефакта</summary>
    private object DependentGet(CommandData stage)
    {
        // Depth "All" requests every dependent, not only direct ones.
        return new { Artifact = new { Project = (string)Context.CurrentArtifact["Project"], TypeName = (string)Context.CurrentArtifact["TypeName"] }, Depth = "All" };
    }

    private Definitions DependentGetResult()
    {
        // Names are compared ignoring case, so "Core/Order" matches "core/order".
        var dynamicSet = new HashSet<string>(Context.DynamicNames, StringComparer.OrdinalIgnoreCase);
        // Both Typed and Logical dependents are checked.
        foreach (var node in ((JArray)Result["Typed"]).Concat((JArray)Result["Logical"]))
        {
            var dependent = $"{(string)node["Project"]}/{(string)node["TypeName"]}";
            // A dependent counts only if it is not itself dynamic. A dependent "core/Invoice" of
            // "core/Order" adds "core/Order <- core/Invoice".
            if (!dynamicSet.Contains(dependent))
                Context.Violations.Add($"{Context.CurrentArtifact["Project"]}/{Context.CurrentArtifact["TypeName"]} <- {dependent}");
        }
        return DependentsNext;
    }
}
