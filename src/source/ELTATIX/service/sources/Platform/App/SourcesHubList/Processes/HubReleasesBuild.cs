using System;
using CRUD.Models.Release;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS;

/// <summary>
/// InitObject создания релиза-кандидата и запуска его сборки.
/// Пустые версия и ветка заменяются на «candidate»; к заданной версии добавляется суффикс «-candidate».
/// </summary>
public class HubReleasesBuildInitObject {
    /// <summary>Проект-владелец сборки</summary>
    [Required]
    public long ProjectId { get; set; }
    /// <summary>Версия кандидата; к ней добавляется суффикс _-candidate_</summary>
    public string Version { get; set; }
    /// <summary>Ветка релиза; по умолчанию _candidate_</summary>
    public string Branch { get; set; }
    /// <summary>Заметки к сборке</summary>
    public string Notes { get; set; }
    /// <summary>id задач релиза</summary>
    public long[] Tasks { get; set; }
}

/// <summary>
/// Кандидат релиза и id процесса его сборки.
/// </summary>
public class HubReleasesBuildContext {
    /// <summary>Создаваемый кандидат</summary>
    public long ReleaseId { get; set; }
    /// <summary>Созданный процесс сборки</summary>
    public long ProcessId { get; set; }
}

/// <summary>
/// Кандидат и процесс сборки, запущенный для него.
/// </summary>
public class HubReleasesBuildProcessResult {
    /// <summary>Создаваемый кандидат</summary>
    public long ReleaseId { get; set; }
    /// <summary>Созданный процесс сборки</summary>
    public long ProcessId { get; set; }
}

/// <summary>
/// Создание релиза-кандидата и запуск его сборки одним вызовом.
/// </summary>
[Process("Hub.Releases.Build")]
public class HubReleasesBuild : BaseTypedProcess<HubReleasesBuildInitObject, HubReleasesBuildContext, HubReleasesBuildProcessResult>, IProcessScript {

    /// <param name="initObject">InitObject</param>
    /// <param name="session">Session</param>
    public HubReleasesBuild(JToken initObject, JObject session) : base(initObject, session) { }

    public override string Layer => "platform";

    /// <summary>
    /// Стартовая нода с переходом на _candidateAdd_
    /// </summary>
    /// <returns></returns>
    public StartDefinition Start() {
        return new StartDefinition("Start") {
            GetNextStage = () => () => this.CandidateAdd()
        };
    }

    /// <summary>
    /// Ошибка процесса
    /// </summary>
    /// <returns></returns>
    public EndDefinition Failed() {
        return new EndDefinition("Failed") {
            GetData = stage => this.FailedResult(this.Error)
        };
    }

    /// <summary>
    /// Нода успешного завершения процесса
    /// </summary>
    /// <returns></returns>
    public EndDefinition Success() {
        // Both ids come from Context: CandidateAdd sets ReleaseId first, then BuildStart sets
        // ProcessId.
        return new EndDefinition("Success") {
            GetData = stage => this.SuccessResult(new HubReleasesBuildProcessResult() {
                ReleaseId = this.Context.ReleaseId,
                ProcessId = this.Context.ProcessId
            })
        };
    }

    /// <summary>
    /// Нода добавления записи со статусом candidate — переход на _buildStart_
    /// </summary>
    /// <returns></returns>
    public CRUDAdd<ReleaseEntity> CandidateAdd() {
        return new CRUDAdd<ReleaseEntity>("Кандидат релиза") {
            GetData = (CRUDData stage) => {
                ReleaseEntity model = new ReleaseEntity {
                    ProjectId = this.InitObject.ProjectId
                };
                // A blank version becomes plain "candidate"; otherwise it is trimmed and suffixed,
                // so " 2.1 " gives "2.1-candidate".
                model.Version = String.IsNullOrWhiteSpace(this.InitObject.Version) ? "candidate" : this.InitObject.Version.Trim() + "-candidate";
                // A blank branch also becomes "candidate", but a given branch is only trimmed and
                // gets no suffix.
                model.Branch = String.IsNullOrWhiteSpace(this.InitObject.Branch) ? "candidate" : this.InitObject.Branch.Trim();
                // Status is always "candidate", whatever the input.
                model.Status = "candidate";
                // A null or empty task list is stored as null, never as an empty array.
                model.Tasks = this.InitObject.Tasks != null && this.InitObject.Tasks.Length > 0 ? new JArray(this.InitObject.Tasks) : null;
                model.Notes = this.InitObject.Notes;
                // CreatedBy is null when the session has no AuthId.
                model.CreatedBy = this.Session["AuthId"]?.ToString();
                return model;
            },
            GetNextStage = result => {
                // BuildStart reads ReleaseId from Context, so it has to be stored here once the
                // record is added.
                this.Context.ReleaseId = result.Model.Id;
                return () => this.BuildStart();
            }
        };
    }

    /// <summary>
    /// Нода запуска процесса сборки релиза командой ELTATIX.Start, переход на _success_
    /// </summary>
    /// <returns></returns>
    public CommandDefinition BuildStart() {
        // The build command gets only ReleaseId, so it depends on the candidate record that
        // CandidateAdd saved.
        return new CommandDefinition("Запускаем сборку", "ELTATIX.Start") {
            GetData = (CommandData stage) => new {
                command = "Hub.Common.Releases.Build",
                initObject = new {
                    ReleaseId = this.Context.ReleaseId
                },
                run = true,
                iAmSure = true
            },
            GetNextStage = () => {
                // The explicit cast fails when the command result has no ProcessId or it is null.
                this.Context.ProcessId = (long)this.Result["ProcessId"];
                return () => this.Success();
            }
        };
    }

    #region IProcessScript Members

    /// <summary>
    /// These explicit IProcessScript members only forward to the base class.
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
