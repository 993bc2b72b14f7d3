/*
 * Applies a release's adapter image versions to one contour by running a shell script on the agent
 * of the contour's server. Stages chain through GetNextStage delegates and pass data only through
 * Context, so their order matters: ServerGet and ProjectGet read Context.Contour, OperationAdd
 * needs all four loaded entities, and InstallAdd needs the OperationId and LogName that
 * OperationAdd sets. If the script succeeds, the server operation is closed as succeeded, the
 * install record is set to installed, and a pending-mark command is sent whose failure is ignored.
 * If the script fails, the operation is closed as failed and the process ends in Failed without
 * updating the install record.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;

using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Release;
using CRUD.Models.ReleaseInstall;
using CRUD.Models.Server;
using CRUD.Models.ServerOperation;


using SAL.Abstractions;
using SAL.Schema;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// The three type arguments are the typed init object (ReleaseId, ContourId), the Context
    /// shared by all stages, and the result that Success returns.
    /// </summary>
    [Process("Hub.Common.Contours.Adapters.Update")]
    public class HubCommonContoursAdaptersUpdate : BaseTypedProcess<HubCommonContoursAdaptersUpdateInitObject, HubCommonContoursAdaptersUpdateContext, HubCommonContoursAdaptersUpdateProcessResult>, IProcessScript
    {
        /// <summary>
        /// Later stages cast Session["ProcessId"] to long, so the session passed here must carry a
        /// numeric ProcessId or OperationAdd and InstallAdd will throw.
        /// </summary>
        public HubCommonContoursAdaptersUpdate(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        #region Stages

        /// <summary>
        /// The entry stage does no work and hands control to ReleaseGet.
        /// </summary>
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
                    // Error holds whatever the routing stage left there: a renamed not-found error
                    // from ReleaseGet or ContourGet, or the script stage's error when reached
                    // through OperationFail.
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
                    // Both ids are set by OperationAdd and InstallAdd, which always run before
                    // Success on every path that reaches it.
                    return SuccessResult(new HubCommonContoursAdaptersUpdateProcessResult()
                    {
                        InstallId = Context.InstallId,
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
                    Context.Release = result.Model;

                    return ContourGet;
                },
                GetNextErrorStage = () =>
                {
                    // Only EntityNotFound is renamed and routed to Failed; any other code returns
                    // null and leaves Error unchanged.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SALError.Create("ReleaseNotFound", $"Релиза #{InitObject.ReleaseId} нет");

                        return Failed;
                    }

                    return null;
                }
            };
        }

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

                    return ServerGet;
                },
                GetNextErrorStage = () =>
                {
                    // Same rule as ReleaseGet: a missing contour becomes ContourNotFound with its
                    // id; other errors return null untouched.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SALError.Create("ContourNotFound", $"Контура #{InitObject.ContourId} нет");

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

                    return OperationAdd;
                }
            };
        }

        public CRUDAdd<ServerOperationEntity> OperationAdd()
        {
            return new CRUDAdd<ServerOperationEntity>("Журналируем контур")
            {
                GetData = stage => new ServerOperationEntity
                {
                    ServerId = Context.Server.Id,
                    ContourId = Context.Contour.Id,
                    Type = "Release.UpdateContours",
                    Status = "running",
                    ProcessId = (long)Session["ProcessId"],
                    Summary = $"{Context.Project.Name}/{Context.Contour.Name}: адаптеры релиза {Context.Release.Version}",
                },
                GetNextStage = result =>
                {
                    Context.OperationId = result.Model.Id;
                    // The log name can only be built after the insert returns the operation id.
                    // For alpha, test and id 57 it is adapters_alpha-test_57. It is stored on the
                    // install record and sent as the script's Operation.
                    Context.LogName = $"adapters_{Context.Project.Name}-{Context.Contour.Name}_{Context.OperationId}";

                    return InstallAdd;
                }
            };
        }

        public CRUDAdd<ReleaseInstallEntity> InstallAdd()
        {
            return new CRUDAdd<ReleaseInstallEntity>("Запись установки релиза")
            {
                GetData = stage => new ReleaseInstallEntity
                {
                    ReleaseId = InitObject.ReleaseId,
                    ContourId = InitObject.ContourId,
                    Status = "installing",
                    StartedAt = DateTime.UtcNow,
                    OperationId = Context.OperationId,
                    ProcessId = (long)Session["ProcessId"],
                    LogName = Context.LogName,
                },
                GetNextStage = result =>
                {
                    Context.InstallId = result.Model.Id;

                    return ContourAdapters;
                }
            };
        }

        // Скрипт на агенте сервера: каждая пара «образ версия» из релиза уходит в update-service.sh.
        // Образ без сервиса в контуре и образ, уже стоящий в нужной версии, скрипт пропускает.
        public ScriptDefinition ContourAdapters()
        {
            // The script takes project and contour as $1 $2, then image/version pairs. It adds the
            // dev profile unless CONTOUR_MODE is prod (an unset mode counts as dev) plus each
            // comma-separated EXTRA_PROFILES entry, and lists the compose services for those
            // profiles. For each pair it maps the image to a service and .env variable. It skips
            // unknown images, services absent from the list, and images already at the target
            // version. The current version is the last VAR= line in .env, falling back to
            // CORE_VERSION. Example: hub 2.1 with HUB_VERSION=2.0 prints "hub: 2.0 -> 2.1".
            return new ScriptDefinition("Версии адаптеров на контур")
            {
                Script =
"set -euo pipefail\n"
+ ". /deploy/scripts/lib.sh\n"
+ "resolve_contour \"$1\" \"$2\"\n"
+ "require_contour\n"
+ "load_env\n"
+ "shift 2\n"
+ "# Профили — те же, что у update-service.sh: сервиса без профиля контура (hub не на платформенном контуре) нет\n"
+ "PROFILES=\"\"\n"
+ "[ \"${CONTOUR_MODE:-dev}\" = \"prod\" ] || PROFILES=\"--profile dev\"\n"
+ "for p in $(printf %s \"${EXTRA_PROFILES:-}\" | tr ',' ' '); do\n"
+ "    PROFILES=\"$PROFILES --profile $p\"\n"
+ "done\n"
+ "HAVE=$(dc $PROFILES config --services)\n"
+ "DONE=\"\"\n"
+ "# Пары «образ версия»; сервис меняет update-service.sh (реестр, .env, --no-deps) — тот же путь, что у кнопки сервиса\n"
+ "while [ $# -ge 2 ]; do\n"
+ "    IMAGE=\"$1\"; VERSION=\"$2\"; shift 2\n"
+ "    case \"$IMAGE\" in\n"
+ "        observer)               SVC=observer;             VAR=OBSERVER_VERSION ;;\n"
+ "        auth)                   SVC=auth;                 VAR=AUTH_VERSION ;;\n"
+ "        scheduler)              SVC=scheduler;            VAR=SCHEDULER_VERSION ;;\n"
+ "        crud-runtime)           SVC=crud;                 VAR=CRUD_RUNTIME_VERSION ;;\n"
+ "        dynamic-configurator)   SVC=configurator;         VAR=DYNAMIC_CONFIGURATOR_VERSION ;;\n"
+ "        processhandler-runtime) SVC=processhandler_back;  VAR=PROCESSHANDLER_RUNTIME_VERSION ;;\n"
+ "        hub)                    SVC=hub;                  VAR=HUB_VERSION ;;\n"
+ "        # Модуль files — только на контурах, где он включён (Modules.Enable); иначе пропуск ниже\n"
+ "        files)                  SVC=files;                VAR=FILES_VERSION ;;\n"
+ "        eltatix-runtime)            SVC=eltatix;                  VAR=ELTATIX_RUNTIME_VERSION ;;\n"
+ "        *) echo \"$IMAGE: не сервис контура — пропуск\"; continue ;;\n"
+ "    esac\n"
+ "    if ! printf '%s\\n' \"$HAVE\" | grep -qx \"$SVC\"; then\n"
+ "        echo \"$IMAGE: сервиса $SVC в контуре нет — пропуск\"\n"
+ "        continue\n"
+ "    fi\n"
+ "    CUR=$(grep -E \"^$VAR=\" \"$DIR/.env\" | tail -n 1 | cut -d= -f2- || true)\n"
+ "    [ -n \"$CUR\" ] || CUR=\"${CORE_VERSION:-}\"\n"
+ "    if [ \"$CUR\" = \"$VERSION\" ]; then\n"
+ "        echo \"$IMAGE: уже $VERSION\"\n"
+ "        continue\n"
+ "    fi\n"
+ "    /deploy/scripts/update-service.sh \"$PROJECT\" \"$CONTOUR\" \"$IMAGE\" \"$VERSION\" > /dev/null\n"
+ "    echo \"$IMAGE: $CUR -> $VERSION\"\n"
+ "    DONE=\"$DONE $IMAGE=$VERSION\"\n"
+ "done\n"
+ "say \"адаптеры релиза:${DONE:- без изменений}\"",
                GetData = stage =>
                {
                    // The script runs on the agent registered under the contour's server name.
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = Context.Server.Name;
                    // The fixed image list sets both which images are sent and their order. For
                    // each name, the first release adapter whose Image matches is taken; names the
                    // release lacks are dropped, and adapters outside the list are never sent.
                    // Adapters [hub 2.1, auth 3.0] flatten to auth, 3.0, hub, 2.1.
                    var args = new[] { "observer", "auth", "scheduler", "crud-runtime", "dynamic-configurator", "processhandler-runtime",
                        "hub", "files", "eltatix-runtime" }
                        .Select(image => Context.Release.Adapters.FirstOrDefault(a => (string)a["Image"] == image))
                        .Where(a => a != null)
                        .SelectMany(a => new[] { (string)a["Image"], (string)a["Version"] });

                    // Project and contour names come first to match $1 and $2 in the script. The
                    // rest is the flat pair list that its while loop consumes two at a time. The
                    // script may run for up to fifteen minutes.
                    return new
                    {
                        Args = new[] { Context.Project.Name, Context.Contour.Name }.Concat(args).ToArray(),
                        Operation = Context.LogName,
                        Command = "ContourAdapters",
                        Timeout = "00:15:00",
                    };
                },
                GetNextStage = () =>
                {
                    // The stage result must contain LogFile; it is kept so OperationSucceed can
                    // store it on the operation.
                    Context.LogFile = (string)Result["LogFile"];

                    return OperationSucceed;
                },
                GetNextErrorStage = () =>
                {
                    // Every script failure goes through OperationFail, including one from set -e
                    // aborting on a failed update-service.sh call.
                    return OperationFail;
                }
            };
        }

        // Журнал системных операций: «работает» -> «неуспех».
        public CRUDUpdate<ServerOperationEntity> OperationFail()
        {
            // Only the operation record is closed here, with a UTC finish time. The install record
            // stays in installing because the next stage is Failed.
            return new CRUDUpdate<ServerOperationEntity>("Закрываем контур неуспехом")
            {
                GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                    .Set(x => x.Status, "failed")
                    .Set(x => x.FinishedAt, DateTime.UtcNow),
                GetNextStage = result =>
                {
                    return Failed;
                }
            };
        }

        // Журнал системных операций: «работает» -> «готово», лог — в LogFile.
        public CRUDUpdate<ServerOperationEntity> OperationSucceed()
        {
            // Finish times are UTC, matching StartedAt on the install record.
            return new CRUDUpdate<ServerOperationEntity>("Закрываем контур успехом")
            {
                GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                    .Set(x => x.Status, "succeeded")
                    .Set(x => x.LogFile, Context.LogFile)
                    .Set(x => x.FinishedAt, DateTime.UtcNow),
                GetNextStage = result =>
                {
                    return InstallDone;
                }
            };
        }

        // Запись установки релиза — в состояние «установлен»
        public CRUDUpdate<ReleaseInstallEntity> InstallDone()
        {
            // The install record was created with installing status in InstallAdd and is only
            // moved to installed on this success path.
            return new CRUDUpdate<ReleaseInstallEntity>("Установка релиза завершена")
            {
                GetData = stage => CRUDPatch.Of<ReleaseInstallEntity>(Context.InstallId)
                    .Set(x => x.Status, "installed")
                    .Set(x => x.FinishedAt, DateTime.UtcNow),
                GetNextStage = result =>
                {
                    return ImagesClear;
                }
            };
        }

        // Отметка «вышли новые образы» на контуре; ошибка этого шага процесс не роняет
        public CommandDefinition ImagesClear()
        {
            // The contour name joins project and contour with a hyphen, for example alpha-test.
            // The command passes type images and mark true with a one-minute timeout.
            return new CommandDefinition("Снимаем отметку «вышли новые образы»", "Server.Contour.Execute")
            {
                GetData = stage =>
                {
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = Context.Server.Name;

                    return new
                    {
                        ContourName = Context.Project.Name + "-" + Context.Contour.Name,
                        Command = "System.Contour.Pending.Mark",
                        Args = new { type = "images", mark = true },
                        Timeout = "00:01:00",
                    };
                },
                GetNextStage = () =>
                {
                    return Success;
                },
                GetNextErrorStage = () =>
                {
                    // Error is cleared before routing to Success so that a failed mark command
                    // does not carry its error into the Success end.
                    Error = null;

                    return Success;
                }
            };
        }
        #endregion
    }
}
