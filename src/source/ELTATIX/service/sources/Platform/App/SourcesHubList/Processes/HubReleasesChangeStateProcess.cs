/*
 * Drives a release through one status change as a chain of stages that each return the next one.
 * ReleaseGet loads the release and checks the move against Transitions. Plain moves go straight to
 * ReleaseUpdate; released walks the release's issues and then its built adapter images, and merged
 * loads the project, runs the merge sub-process and flags live issue branches. Loops keep their
 * position in Context queues popped from the front, so each pass of a Next stage consumes one
 * item. Every successful path ends in ReleaseUpdate, whose patch applies only while the release
 * still has the status read at the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.AdapterImage;
using CRUD.Models.Issue;
using CRUD.Models.Project;
using CRUD.Models.Release;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS;

/// <summary>
/// Переход релиза в новое состояние. built → testing → approved → released → merged; пока релиз не выпущен,
/// его можно снять (retired). released: задачи релиза — released, образы его адаптеров — текущие версии своих линий.
/// merged: ветка релиза вливается в master (шлюз: ветка содержит master; конфликт — ничего не запушено),
/// контуры на master отмечаются к перезагрузке, живые ветки задач проекта — к подливу master.
/// </summary>
[Process("Hub.Releases.ChangeState")]
public class HubReleasesChangeState : BaseTypedProcess<HubReleasesChangeStateInitObject, HubReleasesChangeStateContext, HubReleasesChangeStateProcessResult>, IProcessScript {

    /// <summary>Допустимые переходы по текущему статусу</summary>
    private static readonly Dictionary<string, string[]> Transitions = new Dictionary<string, string[]> {
        ["built"] = new[] { "testing", "retired" },
        ["testing"] = new[] { "approved", "retired" },
        ["approved"] = new[] { "released", "testing", "retired" },
        ["released"] = new[] { "merged" },
        ["failed"] = new[] { "retired" }
    };

    /// <param name="initObject">InitObject</param>
    /// <param name="session">Session</param>
    public HubReleasesChangeState(JToken initObject, JObject session) : base(initObject, session) { }

    public override string Layer => "platform";

    /// <summary>
    /// Стартовая нода с переходом на _releaseGet_
    /// </summary>
    public StartDefinition Start() {
        // GetNextStage returns a delegate that creates the next stage rather than the stage
        // itself; every transition in this class uses that form.
        return new StartDefinition("Start") {
            GetNextStage = () => () => this.ReleaseGet()
        };
    }

    /// <summary>
    /// Ошибка процесса
    /// </summary>
    public EndDefinition Failed() {
        return new EndDefinition("Failed") {
            GetData = stage => this.FailedResult(this.Error)
        };
    }

    /// <summary>
    /// Нода успешного завершения процесса
    /// </summary>
    public EndDefinition Success() {
        // The ?? replaces null with an empty array for any list the path taken did not fill.
        return new EndDefinition("Success") {
            GetData = stage => this.SuccessResult(new HubReleasesChangeStateProcessResult() {
                Id = this.InitObject.Id,
                Status = this.InitObject.Status,
                NeedsBackMerge = this.Context.NeedsBackMerge ?? new string[0],
                Reloaded = this.Context.Reloaded ?? new string[0],
                Conflicts = this.Context.Conflicts ?? new string[0],
                ImagesMarked = this.Context.ImagesMarked
            })
        };
    }

    /// <summary>
    /// Релиз и проверка перехода; released и merged идут своими ветками, прочие — сразу к записи статуса
    /// </summary>
    public CRUDGet<ReleaseEntity> ReleaseGet() {
        return new CRUDGet<ReleaseEntity>("Получаем релиз") {
            GetData = (CRUDData stage) => new CRUDGetRequest() {
                Id = this.InitObject.Id
            },
            GetNextStage = result => {
                // The loaded release is kept for the whole run: later stages read its ProjectId,
                // Branch, Version, Adapters and the status as read here.
                this.Context.Release = result.Model;
                var current = this.Context.Release.Status;
                // A status missing from Transitions, such as retired or merged, has no exits and
                // is always denied. Example: a release in testing asked to go to released finds
                // only approved and retired allowed, so it fails with ReleaseTransitionDenied.
                if (!Transitions.TryGetValue(current, out var allowed) || !allowed.Contains(this.InitObject.Status)) {
                    // When the current status has no entry, allowed is null and the message shows
                    // a fixed fallback instead of a list of targets.
                    this.Error = SALError.Create(HubReleasesChangeStateErrors.ReleaseTransitionDenied,
                        $"Релиз {this.Context.Release.Version}: переход {current} -> {this.InitObject.Status} не разрешён (допустимо: {(allowed != null && allowed.Length > 0 ? string.Join(", ", allowed) : "ничего")})");
                    return () => this.Failed();
                }
                // Only released and merged do work before the status write; every other allowed
                // target goes straight to ReleaseUpdate.
                switch (this.InitObject.Status) {
                    case "released":
                        return () => this.ReleaseTasksGet();
                    case "merged":
                        return () => this.ProjectGet();
                    default:
                        return () => this.ReleaseUpdate();
                }
            },
            GetNextErrorStage = () => {
                // Only a missing release becomes this process's own ReleaseNotFound; for any other
                // error this stage returns null and picks no next stage itself.
                if (this.Error.Code == "EntityNotFound") {
                    this.Error = SALError.Create(HubReleasesChangeStateErrors.ReleaseNotFound, $"Релиза #{this.InitObject.Id} нет");
                    return () => this.Failed();
                }
                return null;
            }
        };
    }

    #region released: задачи релиза и образы адаптеров

    /// <summary>
    /// Задачи, выехавшие в релизе (in_release)
    /// </summary>
    public CRUDQuery<IssueEntity> ReleaseTasksGet() {
        return new CRUDQuery<IssueEntity>("Задачи релиза") {
            GetData = (CRUDData stage) => new CRUDQueryRequest() {
                Filter = QB.Filter("And",
                    QB.Condition("long", "ReleaseId", "Equal", this.InitObject.Id),
                    QB.Condition("string", "Status", "Equal", "in_release"))
            },
            GetNextStage = result => {
                // The queue keeps each issue's Id and its status before the update, because
                // ReleaseTaskFollow later needs that old status.
                this.Context.ReleaseTasksQueue = new JArray(result.Models.Select(x => JObject.FromObject(new { x.Id, x.Status })));
                return () => this.ReleaseTaskNext();
            }
        };
    }

    public TransformDefinition ReleaseTaskNext() {
        return new TransformDefinition("Следующая задача релиза") {
            GetNextStage = () => {
                // Takes the head and then removes it. On an empty queue First is null, the cast
                // stays null and control moves on to the adapter images, so each issue passes
                // ReleaseTaskUpdate and ReleaseTaskFollow once before the next one is taken.
                this.Context.CurrentTask = (JObject)this.Context.ReleaseTasksQueue.First;
                this.Context.ReleaseTasksQueue.First?.Remove();
                if (this.Context.CurrentTask == null)
                    return () => this.AdaptersGet();
                return () => this.ReleaseTaskUpdate();
            }
        };
    }

    public CRUDUpdate<IssueEntity> ReleaseTaskUpdate() {
        return new CRUDUpdate<IssueEntity>("Задача выпущена") {
            GetData = (CRUDData stage) => CRUDPatch.Of<IssueEntity>((long)this.Context.CurrentTask["Id"])
                .Set(x => x.Status, "released"),
            GetNextStage = result => () => this.ReleaseTaskFollow()
        };
    }

    public SubDefinition<HubCommonTasksStatusFollowInitObject, HubCommonTasksStatusFollowProcessResult> ReleaseTaskFollow() {
        // OldStatus comes from the queued snapshot, here in_release, because the issue itself is
        // already released by the time this sub-process runs.
        return new SubDefinition<HubCommonTasksStatusFollowInitObject, HubCommonTasksStatusFollowProcessResult>("Журнал задачи и её части") {
            GetData = stage => new HubCommonTasksStatusFollowInitObject() {
                IssueId = (long)this.Context.CurrentTask["Id"],
                OldStatus = (string)this.Context.CurrentTask["Status"],
                Status = "released",
                ReleaseId = this.InitObject.Id,
                Comment = this.InitObject.Comment
            },
            GetNextStage = result => () => this.ReleaseTaskNext()
        };
    }

    /// <summary>
    /// Образы адаптеров, собранные в релизе: их версии становятся текущими в своих линиях
    /// </summary>
    public CRUDQuery<AdapterImageEntity> AdaptersGet() {
        // Only adapters flagged Built in the release contribute image names; a release without
        // Adapters queries with an empty name list.
        return new CRUDQuery<AdapterImageEntity>("Образы адаптеров релиза") {
            GetData = (CRUDData stage) => new CRUDQueryRequest() {
                Filter = QB.Filter("And",
                    QB.Condition("string[]", "Name", "In", (this.Context.Release.Adapters ?? new JArray())
                        .Where(a => (bool?)a["Built"] == true).Select(a => (string)a["Image"]).ToArray()))
            },
            GetNextStage = result => {
                // AdaptersCurrent is the fixed work list for ImageNext, which tracks progress
                // through ImagesMarked instead of removing items.
                this.Context.AdaptersCurrent = result.Models;
                return () => this.ImageNext();
            }
        };
    }

    public TransformDefinition ImageNext() {
        return new TransformDefinition("Следующий образ") {
            GetNextStage = () => {
                // An image counts as done when ImagesMarked holds an entry starting with its name
                // plus a colon; the colon keeps api from matching an entry for api-gw. Once no
                // image is left, control goes to ReleaseUpdate.
                var image = this.Context.AdaptersCurrent.FirstOrDefault(a => !this.Context.ImagesMarked.Any(m => m.StartsWith(a.Name + ":")));
                if (image == null)
                    return () => this.ReleaseUpdate();
                // The version is taken from the first release adapter entry whose Image equals
                // this image's name.
                var version = (string)this.Context.Release.Adapters.First(a => (string)a["Image"] == image.Name)["Version"];
                // Appending here, before ImageMark runs, lets ImageMark find its target as the
                // last entry and stops ImageNext from choosing this image again.
                this.Context.ImagesMarked.Add(image.Name + ":" + version);
                return () => this.ImageMark();
            }
        };
    }

    public CRUDUpdate<AdapterImageEntity> ImageMark() {
        return new CRUDUpdate<AdapterImageEntity>("Текущая версия линии") {
            GetData = (CRUDData stage) => {
                // Example: a last entry gateway:1.4.0 splits into gateway, used to find the image
                // Id, and 1.4.0, written as its CurrentVersion.
                var marked = this.Context.ImagesMarked.Last().Split(':');
                return CRUDPatch.Of<AdapterImageEntity>(this.Context.AdaptersCurrent.First(a => a.Name == marked[0]).Id)
                    .Set(x => x.CurrentVersion, marked[1]);
            },
            GetNextStage = result => () => this.ImageNext()
        };
    }

    #endregion

    #region merged: слияние в master и живые ветки

    public CRUDGet<ProjectEntity> ProjectGet() {
        return new CRUDGet<ProjectEntity>("Получаем проект") {
            GetData = (CRUDData stage) => new CRUDGetRequest() {
                Id = this.Context.Release.ProjectId
            },
            GetNextStage = result => {
                // Project is kept in Context, while MasterMerge itself works from the release's
                // ProjectId.
                this.Context.Project = result.Model;
                return () => this.MasterMerge();
            }
        };
    }

    /// <summary>
    /// Ветка релиза — в master слоями и кодом, с тегом версии; шлюз: ветка релиза содержит master
    /// </summary>
    public SubDefinition<HubCommonReleasesMergeInitObject, HubCommonReleasesMergeProcessResult> MasterMerge() {
        // Layers go from the release branch into master and code repositories from the same branch
        // into main, both tagged with the release version. Gate asks the sub-process to refuse
        // when the branch does not contain master.
        return new SubDefinition<HubCommonReleasesMergeInitObject, HubCommonReleasesMergeProcessResult>("Сливаем релиз в master") {
            GetData = stage => new HubCommonReleasesMergeInitObject() {
                ProjectId = this.Context.Release.ProjectId,
                From = this.Context.Release.Branch,
                To = "master",
                Base = "master",
                Gate = true,
                Tag = this.Context.Release.Version,
                CodeRepositories = this.Context.Release.Repositories?.Select(x => (string)x).ToArray(),
                CodeFrom = this.Context.Release.Branch,
                CodeTo = "main",
                CodeBase = "main",
                CodeTag = this.Context.Release.Version
            },
            GetNextStage = result => {
                // Marked names from the merge result become Reloaded, and the whole result is kept
                // as ReloadSummary; Conflicts is reset to empty because the merge went through.
                this.Context.Reloaded = (result.Marked ?? new List<string>()).ToArray();
                this.Context.ReloadSummary = JObject.FromObject(result);
                this.Context.Conflicts = new string[0];
                return () => this.LiveTasksGet();
            },
            GetNextErrorStage = () => {
                // MergeGate and MergeConflict both end in Failed before ReleaseUpdate runs, so the
                // release stays released and, under Transitions, may attempt merged again.
                if (this.Error.Code == "MergeGate") {
                    this.Error = SALError.Create(HubReleasesChangeStateErrors.MergeGate,
                        $"Ветка {this.Context.Release.Branch} не содержит master — сначала подлив master -> {this.Context.Release.Branch}: {this.Error.Message}");
                    return () => this.Failed();
                }
                if (this.Error.Code == "MergeConflict") {
                    // Each conflict target becomes one line with its name and files. Example: a
                    // target core with files a.cs and b.cs gives "core: a.cs, b.cs", and a target
                    // without Files gives "core: " with nothing after it.
                    this.Context.Conflicts = ((this.Error.Properties?["ConflictTargets"] as JArray) ?? new JArray())
                        .Select(t => $"{t["Name"]}: {string.Join(", ", (t["Files"] ?? new JArray()).Select(f => (string)f))}").ToArray();
                    // The list is also attached to the new error as its Conflicts property, so
                    // callers receive it separately from the message text.
                    this.Error = SALError.Create(HubReleasesChangeStateErrors.MergeConflict,
                        $"Релиз {this.Context.Release.Version} не влит в master, конфликты ({string.Join("; ", this.Context.Conflicts)}) — разрешите и повторите переходом merged",
                        new { Conflicts = this.Context.Conflicts });
                    return () => this.Failed();
                }
                return null;
            }
        };
    }

    /// <summary>
    /// Живые ветки задач проекта: master ушёл вперёд — им нужен подлив
    /// </summary>
    public CRUDQuery<IssueEntity> LiveTasksGet() {
        // Selects project issues still in progress, in review or done that have a branch, since
        // only those branches fall behind master after the merge.
        return new CRUDQuery<IssueEntity>("Живые задачи проекта") {
            GetData = (CRUDData stage) => new CRUDQueryRequest() {
                Filter = QB.Filter("And",
                    QB.Condition("long", "ProjectId", "Equal", this.Context.Release.ProjectId),
                    QB.Condition("string[]", "Status", "In", new[] { "in_progress", "code_review", "done" }),
                    QB.Condition("string", "Branch", "IsNotNull", null))
            },
            GetNextStage = result => {
                this.Context.LiveQueue = new JArray(result.Models.Select(x => JObject.FromObject(new { x.Id, x.Branch })));
                // NeedsBackMerge lists each branch once even when several issues share it, while
                // LiveQueue keeps every issue so each one gets its own flag.
                this.Context.NeedsBackMerge = result.Models.Select(x => x.Branch).Distinct().ToArray();
                return () => this.LiveTaskNext();
            }
        };
    }

    public TransformDefinition LiveTaskNext() {
        return new TransformDefinition("Следующая живая задача") {
            GetNextStage = () => {
                // Same pop-front loop as ReleaseTaskNext; an empty queue ends the merged path in
                // ReleaseUpdate.
                this.Context.CurrentTask = (JObject)this.Context.LiveQueue.First;
                this.Context.LiveQueue.First?.Remove();
                if (this.Context.CurrentTask == null)
                    return () => this.ReleaseUpdate();
                return () => this.LiveTaskMark();
            }
        };
    }

    public CRUDUpdate<IssueEntity> LiveTaskMark() {
        return new CRUDUpdate<IssueEntity>("Задаче нужен подлив master") {
            GetData = (CRUDData stage) => CRUDPatch.Of<IssueEntity>((long)this.Context.CurrentTask["Id"])
                .Set(x => x.NeedsBackMerge, true),
            GetNextStage = result => () => this.LiveTaskNext()
        };
    }

    #endregion

    /// <summary>
    /// Статус релиза и отметка времени перехода
    /// </summary>
    public CRUDUpdate<ReleaseEntity> ReleaseUpdate() {
        return new CRUDUpdate<ReleaseEntity>("Пишем статус релиза") {
            GetData = (CRUDData stage) => {
                // The status is always written; the switch adds the matching timestamp for
                // approved, released or merged, and approved also records the approver.
                var patch = CRUDPatch.Of<ReleaseEntity>(this.InitObject.Id)
                    .Set(x => x.Status, this.InitObject.Status);
                switch (this.InitObject.Status) {
                    case "approved":
                        // If the session has no AuthId, ApprovedBy is set to null.
                        patch = patch.Set(x => x.ApprovedBy, this.Session["AuthId"]?.ToString()).Set(x => x.ApprovedAt, DateTime.UtcNow);
                        break;
                    case "released":
                        patch = patch.Set(x => x.ReleasedAt, DateTime.UtcNow);
                        break;
                    case "merged":
                        patch = patch.Set(x => x.MergedAt, DateTime.UtcNow);
                        break;
                }
                // The When filter makes the write conditional on the status read in ReleaseGet, so
                // a change made between those two stages stops this write instead of being
                // overwritten.
                return patch.When(QB.Filter("And", QB.Condition("string", "Status", "Equal", this.Context.Release.Status)));
            },
            GetNextStage = result => () => this.Success(),
            GetNextErrorStage = () => {
                // LimitReached is treated as the guard having failed; issue, image and merge
                // changes made earlier in this run are not undone here.
                if (this.Error.Code == "LimitReached") {
                    this.Error = SALError.Create(HubReleasesChangeStateErrors.ReleaseTransitionDenied,
                        $"Релиз {this.Context.Release.Version} уже не в статусе {this.Context.Release.Status} — переход {this.InitObject.Status} не выполнен");
                    return () => this.Failed();
                }
                return null;
            }
        };
    }

    #region IProcessScript Members

    /// <summary>
    /// The IProcessScript members only forward to the base class implementations.
    /// </summary>
    JObject IProcessScript.GetContext() {
        return base.GetContext();
    }

    JObject IProcessScript.GetSession() {
        return base.GetSession();
    }

    void IProcessScript.Clear() {
        base.Clear();
    }

    void IProcessScript.SetResult(StageResult result) {
        base.SetResult(result);
    }

    void IProcessScript.SetContext(JObject context) {
        base.SetContext(context);
    }

    void IProcessScript.SetSession(JObject session) {
        base.SetSession(session);
    }
    #endregion
}
