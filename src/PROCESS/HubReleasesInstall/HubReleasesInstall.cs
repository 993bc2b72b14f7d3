/*
 * Installs a release onto a contour as a chain of stages, each returning the next: lookups and
 * checks come first, then a version read on the server agent, then database records, and finally a
 * version switch on the agent. Every stage reads what earlier stages stored in Context (release,
 * contour, server, project, tag, ids, log names), so the order is fixed; for example, ServerGet
 * needs Contour.ServerId and VersionGet needs Server.Name and Project.Name. The checks before
 * InstallAdd send their rejections straight to Failed, before any record is written. A failing
 * snapshot goes to InstallFailed, and a failing agent run goes through OperationFailed and then
 * InstallFailed. On success the install ends as phase1_done, the operation as succeeded and the
 * contour's AppVersion as the release version.
 */
using System;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Release;
using CRUD.Models.ReleaseInstall;
using CRUD.Models.Server;
using CRUD.Models.ServerOperation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS;

/// <summary>
/// Установка релиза на sealed-контур. Проверки → сверка версии с контуром (точка отката) → запись установки →
/// снапшот баз (pre_install) → журнал операции → смена версии приложения на агенте сервера → phase1_done.
/// Сбой после записи установки — установка failed (и журнал failed): откат — Hub.Releases.Rollback.
/// </summary>
[Process("Hub.Releases.Install")]
public class HubReleasesInstall : BaseTypedProcess<HubReleasesInstallInitObject, HubReleasesInstallContext, HubReleasesInstallProcessResult>, IProcessScript
{
    public HubReleasesInstall(JToken initObject, JObject session) : base(initObject, session)
    {
    }

    public override string Layer => "platform";

    public StartDefinition Start()
    {
        return new StartDefinition("Start")
        {
            GetNextStage = () => ReleaseGet
        };
    }

    public EndDefinition Failed()
    {
        return new EndDefinition("Failed")
        {
            GetData = stage =>
            {
                // Returns whatever Error the last failing stage set, so every rejection path
                // assigns Error before returning Failed.
                return FailedResult(Error);
            }
        };
    }

    public EndDefinition Success()
    {
        return new EndDefinition("Success")
        {
            GetData = stage =>
            {
                // Every field comes from Context as filled along the success path: Release.Version
                // is the version switched to, and PrevAppVersion is the one read before it.
                return SuccessResult(new HubReleasesInstallProcessResult()
                {
                    InstallId = Context.InstallId,
                    SnapshotName = Context.SnapshotName,
                    PrevAppVersion = Context.PrevAppVersion,
                    Version = Context.Release.Version,
                    OperationId = Context.OperationId,
                });
            }
        };
    }

    public CRUDGet<ReleaseEntity> ReleaseGet()
    {
        return new CRUDGet<ReleaseEntity>("Получаем релиз")
        {
            GetData = stage => new CRUDGetRequest
            {
                Id = InitObject.ReleaseId,
            },
            GetNextStage = result =>
            {
                // Stored before ContourGet because its checks compare the contour with this
                // release's project and status.
                Context.Release = result.Model;

                return ContourGet;
            },
            GetNextErrorStage = () =>
            {
                // Only a missing release is turned into ReleaseNotFound; other error codes are not
                // rewritten here.
                if (Error.Code == "EntityNotFound")
                {
                    Error = SALError.Create(HubReleasesInstallErrors.ReleaseNotFound, $"Релиза #{InitObject.ReleaseId} нет");

                    return Failed;
                }

                return null;
            }
        };
    }

    // Что ставится и куда: sealed-контур того же проекта, работающий; релиз собран и не выпущен
    public CRUDGet<ContourEntity> ContourGet()
    {
        return new CRUDGet<ContourEntity>("Получаем контур")
        {
            GetData = stage => new CRUDGetRequest
            {
                Id = InitObject.ContourId,
            },
            GetNextStage = result =>
            {
                Context.Contour = result.Model;

                // The checks run in this order and the first failure decides the error: mode, then
                // project, then release status, then contour status. For example, a dev contour
                // given a release of another project reports ContourNotSealed.
                if (Context.Contour.Mode != "sealed")
                {
                    Error = SALError.Create(HubReleasesInstallErrors.ContourNotSealed, $"Контур {Context.Contour.Name} — {Context.Contour.Mode}: релизы ставятся только на sealed-контур");

                    return Failed;
                }

                if (Context.Contour.ProjectId != Context.Release.ProjectId)
                {
                    Error = SALError.Create(HubReleasesInstallErrors.ProjectMismatch, $"Релиз {Context.Release.Version} и контур {Context.Contour.Name} из разных проектов");

                    return Failed;
                }

                // Any status outside built, testing and approved is rejected, and the comparison
                // is case-sensitive.
                if (!new[] { "built", "testing", "approved" }.Contains(Context.Release.Status))
                {
                    Error = SALError.Create(HubReleasesInstallErrors.ReleaseNotInstallable, $"Релиз {Context.Release.Version} в статусе {Context.Release.Status}: ставятся built, testing или approved");

                    return Failed;
                }

                if (Context.Contour.Status != "running")
                {
                    Error = SALError.Create(HubReleasesInstallErrors.ContourNotRunning, $"Контур {Context.Contour.Name} в статусе {Context.Contour.Status}: установка требует работающий контур");

                    return Failed;
                }

                return ServerGet;
            },
            GetNextErrorStage = () =>
            {
                if (Error.Code == "EntityNotFound")
                {
                    Error = SALError.Create(HubReleasesInstallErrors.ContourNotFound, $"Контура #{InitObject.ContourId} нет");

                    return Failed;
                }

                return null;
            }
        };
    }

    public CRUDGet<ServerEntity> ServerGet()
    {
        return new CRUDGet<ServerEntity>("Получаем сервер")
        {
            GetData = stage => new CRUDGetRequest
            {
                Id = Context.Contour.ServerId,
            },
            GetNextStage = result =>
            {
                Context.Server = result.Model;

                return ProjectGet;
            }
        };
    }

    public CRUDGet<ProjectEntity> ProjectGet()
    {
        return new CRUDGet<ProjectEntity>("Получаем проект")
        {
            GetData = stage => new CRUDGetRequest
            {
                Id = Context.Contour.ProjectId,
            },
            GetNextStage = result =>
            {
                Context.Project = result.Model;
                // The tag joins the project and contour names, so project shop and contour stage
                // give shop-stage; it appears in later error texts and in the version and install
                // log names.
                Context.ContourTag = Context.Project.Name + "-" + Context.Contour.Name;

                return InstallsGet;
            }
        };
    }

    // Установки контура: идущая не даёт начать вторую; последняя вставшая — релиз, на который вернёт откат
    public CRUDQuery<ReleaseInstallEntity> InstallsGet()
    {
        return new CRUDQuery<ReleaseInstallEntity>("Установки контура")
        {
            GetData = stage => new CRUDQueryRequest
            {
                Filter = QB.Filter("And", QB.Condition("long", "ContourId", "Equal", InitObject.ContourId)),
            },
            GetNextStage = result =>
            {
                // Any install of this contour marked installing blocks a new one; InstallAdd
                // itself writes that status, so a record left in installing keeps blocking later
                // runs until its status changes.
                var inFlight = result.Models.FirstOrDefault(x => x.Status == "installing");
                if (inFlight != null)
                {
                    Error = SALError.Create(HubReleasesInstallErrors.InstallInFlight, $"На контуре {Context.ContourTag} уже идёт установка #{inFlight.Id} — дождитесь, прервите или откатите");

                    return Failed;
                }

                // Among installed and phase1_done records the highest Id wins: with #5 installed
                // on release 10, #7 phase1_done on release 12 and #8 failed on release 13, the
                // result is 12. With no such record it stays null.
                Context.PrevReleaseId = result.Models
                    .Where(x => x.Status == "installed" || x.Status == "phase1_done")
                    .OrderByDescending(x => x.Id)
                    .Select(x => (long?)x.ReleaseId)
                    .FirstOrDefault();

                return VersionGet;
            }
        };
    }

    // Сверка версии: что работает на контуре сейчас — точка отката установки
    public ScriptDefinition VersionGet()
    {
        return new ScriptDefinition("Сверяем версию контура")
        {
            Script =
"set -euo pipefail\n"
+ ". /deploy/scripts/lib.sh\n"
+ "resolve_contour \"$1\" \"$2\"\n"
+ "require_contour\n"
+ "load_env\n"
+ "echo \"CORE_VERSION=${CORE_VERSION:-}\"",
            GetData = stage =>
            {
                // Routes the script to the handler of type Server.Agent named after the contour's
                // server.
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = Context.Server.Name;

                // Args fill $1 (project) and $2 (contour) in the script.
                return new
                {
                    Args = new[] { Context.Project.Name, Context.Contour.Name },
                    LogName = $"version_{Context.ContourTag}",
                    Step = "VersionGet",
                    Timeout = "00:01:00",
                };
            },
            GetNextStage = () =>
            {
                // Takes the last CORE_VERSION= line of LogTail, so a later echo overrides earlier
                // output; a null LogTail is treated as empty text.
                var line = ((string)Result["LogTail"] ?? "").Split('\n').LastOrDefault(x => x.StartsWith("CORE_VERSION="));
                // For example, CORE_VERSION=1.4.2 yields 1.4.2; with no such line the result is
                // null.
                Context.PrevAppVersion = line?.Substring("CORE_VERSION=".Length).Trim();

                // The script prints CORE_VERSION= even when the variable is unset, which gives an
                // empty string here. Both that case and a missing line are set to null and stop
                // the install, since no rollback version could be recorded.
                if (string.IsNullOrEmpty(Context.PrevAppVersion))
                {
                    Context.PrevAppVersion = null;
                    Error = SALError.Create(HubReleasesInstallErrors.PrevVersionUnknown, $"Контур {Context.ContourTag} не сообщил версию — без точки отката установка запрещена");

                    return Failed;
                }

                // This is an exact string comparison: 1.4.2 against 1.4.2 stops, while 1.4.2
                // against v1.4.2 would pass.
                if (Context.PrevAppVersion == Context.Release.Version)
                {
                    Error = SALError.Create(HubReleasesInstallErrors.AlreadyInstalled, $"Версия {Context.Release.Version} уже работает на контуре {Context.ContourTag}");

                    return Failed;
                }

                return InstallAdd;
            },
            GetNextErrorStage = () =>
            {
                // Every failure of the version script is reported as ContourUnreachable, with the
                // original message appended.
                Error = SALError.Create(HubReleasesInstallErrors.ContourUnreachable, $"Контур {Context.ContourTag} не ответил на сверку версии — установка не начиналась: {Error?.Message}");

                return Failed;
            }
        };
    }

    public CRUDAdd<ReleaseInstallEntity> InstallAdd()
    {
        return new CRUDAdd<ReleaseInstallEntity>("Запись установки релиза")
        {
            GetData = stage =>
            {
                // Kept in Context when the record is built; the time is UTC.
                Context.InstallStartedAt = DateTime.UtcNow;

                // The record starts in phase 0 with status installing, which makes InstallsGet of
                // any later run stop. ProcessId is read from the session with an explicit long
                // cast, which throws if the key is absent.
                return new ReleaseInstallEntity
                {
                    ReleaseId = InitObject.ReleaseId,
                    ContourId = InitObject.ContourId,
                    PrevReleaseId = Context.PrevReleaseId,
                    PrevAppVersion = Context.PrevAppVersion,
                    Phase = 0,
                    Status = "installing",
                    StartedAt = Context.InstallStartedAt,
                    ProcessId = (long)Session["ProcessId"],
                };
            },
            GetNextStage = result =>
            {
                // InstallId is the key used by every later patch of this install record, including
                // InstallFailed.
                Context.InstallId = result.Model.Id;

                return SnapshotCreate;
            }
        };
    }

    // Точка отката данных: снапшот баз контура до смены версии
    public SubDefinition<HubCommonContoursSnapshotsCreateInitObject, HubCommonContoursSnapshotsCreateProcessResult> SnapshotCreate()
    {
        // Runs the snapshot sub-process for the contour with kind pre_install before anything
        // changes on the server.
        return new SubDefinition<HubCommonContoursSnapshotsCreateInitObject, HubCommonContoursSnapshotsCreateProcessResult>("Снапшот перед установкой")
        {
            GetData = stage => new HubCommonContoursSnapshotsCreateInitObject
            {
                ContourId = InitObject.ContourId,
                Kind = "pre_install",
            },
            GetNextStage = result =>
            {
                Context.SnapshotName = result.SnapshotName;

                return InstallSnapshotSet;
            },
            GetNextErrorStage = () =>
            {
                // No operation record exists yet and OperationId is unset, so this path skips
                // OperationFailed and only marks the install failed.
                return InstallFailed;
            }
        };
    }

    public CRUDUpdate<ReleaseInstallEntity> InstallSnapshotSet()
    {
        return new CRUDUpdate<ReleaseInstallEntity>("Установка: снапшот отката")
        {
            GetData = stage => CRUDPatch.Of<ReleaseInstallEntity>(Context.InstallId)
                .Set(x => x.SnapshotName, Context.SnapshotName),
            GetNextStage = result =>
            {
                return OperationAdd;
            }
        };
    }

    public CRUDAdd<ServerOperationEntity> OperationAdd()
    {
        // The operation starts as running and is closed by OperationSucceed or OperationFailed
        // after the agent run.
        return new CRUDAdd<ServerOperationEntity>("Журналируем установку")
        {
            GetData = stage => new ServerOperationEntity
            {
                ServerId = Context.Server.Id,
                ContourId = Context.Contour.Id,
                Type = "Release.Install",
                Status = "running",
                ProcessId = (long)Session["ProcessId"],
                Summary = $"{Context.Project.Name}/{Context.Contour.Name}: установка {Context.Release.Version} (было {Context.PrevAppVersion}, снапшот {Context.SnapshotName})",
            },
            GetNextStage = result =>
            {
                Context.OperationId = result.Model.Id;
                // Log names need the new operation Id, so they are built only here: operation 42
                // on shop-stage gives install_shop-stage_42 and the file
                // /var/lib/sal-agent/operations/install_shop-stage_42.log.
                Context.LogName = $"install_{Context.ContourTag}_{Context.OperationId}";
                Context.LogFile = $"/var/lib/sal-agent/operations/{Context.LogName}.log";

                return OperationLogFile;
            }
        };
    }

    public CRUDUpdate<ServerOperationEntity> OperationLogFile()
    {
        return new CRUDUpdate<ServerOperationEntity>("Лог операции")
        {
            GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                .Set(x => x.LogFile, Context.LogFile),
            GetNextStage = result =>
            {
                return InstallOperationSet;
            }
        };
    }

    // ADR-7: операция лога установки — тот же ключ, что в installs.operation_id
    public CRUDUpdate<ReleaseInstallEntity> InstallOperationSet()
    {
        return new CRUDUpdate<ReleaseInstallEntity>("Установка: журнал операции")
        {
            GetData = stage => CRUDPatch.Of<ReleaseInstallEntity>(Context.InstallId)
                .Set(x => x.OperationId, Context.OperationId)
                .Set(x => x.LogName, Context.LogName),
            GetNextStage = result =>
            {
                return InstallRun;
            }
        };
    }

    // Смена версии на агенте сервера: образы релиза ({проект}-{сервис}:{версия}) тянутся до остановки,
    // версия — в .env контура, хосты пересоздаются; миграции накатывает приложение при старте
    public ScriptDefinition InstallRun()
    {
        // Under set -euo pipefail, if the pull command fails the script stops before the env file
        // is edited. A mode other than prod, or no mode, adds --profile dev, and each
        // comma-separated EXTRA_PROFILES entry adds one more: an unset mode with
        // EXTRA_PROFILES=a,b gives --profile dev --profile a --profile b. The sed removes every
        // CORE_VERSION line before one is appended, so the file ends with exactly one. The same
        // four services are pulled and then brought up.
        return new ScriptDefinition("Ставим версию релиза")
        {
            Script =
"set -euo pipefail\n"
+ ". /deploy/scripts/lib.sh\n"
+ "resolve_contour \"$1\" \"$2\"\n"
+ "require_contour\n"
+ "load_env\n"
+ "VERSION=\"$3\"\n"
+ "PROFILES=\"\"\n"
+ "[ \"${CONTOUR_MODE:-dev}\" = \"prod\" ] || PROFILES=\"--profile dev\"\n"
+ "for p in $(printf %s \"${EXTRA_PROFILES:-}\" | tr ',' ' '); do\n"
+ "    PROFILES=\"$PROFILES --profile $p\"\n"
+ "done\n"
+ "SERVICES=\"eltatix processhandler_back processhandler_front configurator\"\n"
+ "CORE_VERSION=\"$VERSION\" dc $PROFILES pull -q $SERVICES\n"
+ "say \"образы $VERSION получены\"\n"
+ "sed -i '/^CORE_VERSION=/d' \"$DIR/.env\"\n"
+ "echo \"CORE_VERSION=$VERSION\" >> \"$DIR/.env\"\n"
+ "dc $PROFILES up -d $SERVICES\n"
+ "say \"контур $TAG на версии $VERSION\"",
            GetData = stage =>
            {
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = Context.Server.Name;

                // Args fill $1, $2 and $3 (project, contour, release version). The LogName
                // recorded on the operation and the install is passed along, with a twenty-minute
                // limit against one minute for the version check.
                return new
                {
                    Args = new[] { Context.Project.Name, Context.Contour.Name, Context.Release.Version },
                    LogName = Context.LogName,
                    Step = "InstallRun",
                    Timeout = "00:20:00",
                };
            },
            GetNextStage = () =>
            {
                // The tail is kept in Context but is not returned in the process result.
                Context.LogTail = (string)Result["LogTail"];

                return OperationSucceed;
            },
            GetNextErrorStage = () =>
            {
                // Any agent failure first closes the operation as failed and then marks the
                // install failed.
                return OperationFailed;
            }
        };
    }

    public CRUDUpdate<ServerOperationEntity> OperationSucceed()
    {
        return new CRUDUpdate<ServerOperationEntity>("Закрываем установку успехом")
        {
            GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                .Set(x => x.Status, "succeeded")
                .Set(x => x.FinishedAt, DateTime.UtcNow),
            GetNextStage = result =>
            {
                return InstallPhase1Done;
            }
        };
    }

    // Первая фаза позади: новая версия работает, откат на снапшот ещё возможен
    public CRUDUpdate<ReleaseInstallEntity> InstallPhase1Done()
    {
        // Phase 1 with status phase1_done also makes this install count as the previous release in
        // the next run's InstallsGet.
        return new CRUDUpdate<ReleaseInstallEntity>("Установка: первая фаза")
        {
            GetData = stage => CRUDPatch.Of<ReleaseInstallEntity>(Context.InstallId)
                .Set(x => x.Phase, 1)
                .Set(x => x.Status, "phase1_done"),
            GetNextStage = result =>
            {
                return ContourVersionSet;
            }
        };
    }

    public CRUDUpdate<ContourEntity> ContourVersionSet()
    {
        // The contour record is updated only after the install is marked phase1_done; the Contour
        // already held in Context is not refreshed.
        return new CRUDUpdate<ContourEntity>("Версия контура")
        {
            GetData = stage => CRUDPatch.Of<ContourEntity>(Context.Contour.Id)
                .Set(x => x.AppVersion, Context.Release.Version)
                .Set(x => x.UpdatedAt, DateTime.UtcNow),
            GetNextStage = result =>
            {
                return Success;
            }
        };
    }

    public CRUDUpdate<ServerOperationEntity> OperationFailed()
    {
        // The failure text from Error replaces the Summary written by OperationAdd. Error itself
        // keeps the value set by InstallRun, so Failed reports the agent error.
        return new CRUDUpdate<ServerOperationEntity>("Закрываем установку ошибкой")
        {
            GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                .Set(x => x.Status, "failed")
                .Set(x => x.Summary, $"{Context.Project.Name}/{Context.Contour.Name}: установка {Context.Release.Version} не удалась: {Error?.Message}")
                .Set(x => x.FinishedAt, DateTime.UtcNow),
            GetNextStage = result =>
            {
                return InstallFailed;
            }
        };
    }

    // Установка не удалась: запись — failed; снапшот (если снят) остаётся точкой отката
    public CRUDUpdate<ReleaseInstallEntity> InstallFailed()
    {
        // Reached from SnapshotCreate and from OperationFailed. It leaves the contour, the
        // snapshot and Error alone, so Failed returns the error of the stage that failed.
        return new CRUDUpdate<ReleaseInstallEntity>("Установка не удалась")
        {
            GetData = stage => CRUDPatch.Of<ReleaseInstallEntity>(Context.InstallId)
                .Set(x => x.Status, "failed")
                .Set(x => x.FinishedAt, DateTime.UtcNow),
            GetNextStage = result =>
            {
                return Failed;
            }
        };
    }
}
