/*
 * Enables one module on an existing contour. The process loads the contour, accepts only the
 * module "files", and loads the contour's server and project. It takes the version from InitObject
 * or else from the registry image's CurrentVersion. It records a running Contour.Modules.Enable
 * operation and its log path, then runs one agent script that adds the module's compose profile to
 * .env and calls update-service.sh with that version. Finally it closes the operation as succeeded
 * or failed.
 */
using CRUD.Core.Contract;
using CRUD.Models.AdapterImage;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;
using CRUD.Models.ServerOperation;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace ELTATIX.Sources.PROCESS;

/// <summary>
/// Включение модуля контура: модуль — профиль compose контура (в EXTRA_PROFILES его .env)
/// и сервис из образа реестра той же версии. Работа — скриптом через агент сервера;
/// журнал операций — «Операции сервера».
/// </summary>
[Process("Hub.Common.Contours.Modules.Enable")]
public class HubCommonContoursModulesEnable : BaseTypedProcess<HubCommonContoursModulesEnableInitObject, HubCommonContoursModulesEnableContext, HubCommonContoursModulesEnableProcessResult>, IProcessScript
{
    public HubCommonContoursModulesEnable(JToken initObject, JObject session) : base(initObject, session)
    {
    }

    public override string Layer => "platform";

    public StartDefinition Start() => new StartDefinition("Start")
    {
        GetNextStage = () => ContourGet
    };

    public EndDefinition Failed() => new EndDefinition("Failed")
    {
        GetData = stage => FailedResult(Error)
    };

    public EndDefinition Success() => new EndDefinition("Success")
    {
        GetData = stage => SuccessResult(new HubCommonContoursModulesEnableProcessResult
        {
            OperationId = Context.OperationId,
            LogName = Context.LogName,
            Version = Context.Version
        })
    };

    public CRUDGet<ContourEntity> ContourGet() => new CRUDGet<ContourEntity>("Получаем контур")
    {
        GetData = stage => new CRUDGetRequest { Id = InitObject.ContourId },
        GetNextStage = result =>
        {
            Context.Contour = result.Model;
            return ModuleCheck;
        },
        GetNextErrorStage = () =>
        {
            // Only a not-found error becomes ContourNotFound. Any other error returns null, so no
            // stage is chosen here.
            if (Error.Code == "EntityNotFound")
            {
                Error = SALError.Create(HubCommonContoursModulesEnableErrors.ContourNotFound, $"Контура #{InitObject.ContourId} нет");
                return Failed;
            }

            return null;
        }
    };

    /// <summary>Модуль контура пока один — files; его образ в реестре носит то же имя.</summary>
    public TransformDefinition ModuleCheck() => new TransformDefinition("Проверяем модуль")
    {
        GetNextStage = () =>
        {
            // The comparison is exact and case-sensitive, and it runs before the server, project
            // or image is loaded.
            if (InitObject.Module != "files")
            {
                Error = SALError.Create(HubCommonContoursModulesEnableErrors.ModuleUnknown, $"Модуля '{InitObject.Module}' у контура нет (есть: files)");
                return Failed;
            }

            return ServerGet;
        }
    };

    public CRUDGet<ServerEntity> ServerGet() => new CRUDGet<ServerEntity>("Получаем сервер")
    {
        GetData = stage => new CRUDGetRequest { Id = Context.Contour!.ServerId },
        GetNextStage = result =>
        {
            Context.Server = result.Model;
            return ProjectGet;
        }
    };

    public CRUDGet<ProjectEntity> ProjectGet() => new CRUDGet<ProjectEntity>("Получаем проект")
    {
        GetData = stage => new CRUDGetRequest { Id = Context.Contour!.ProjectId },
        GetNextStage = result =>
        {
            Context.Project = result.Model;
            return ImageGet;
        }
    };

    /// <summary>Образ модуля в реестре: его текущая версия — версия по умолчанию.</summary>
    public CRUDQuerySingle<AdapterImageEntity> ImageGet() => new CRUDQuerySingle<AdapterImageEntity>("Получаем образ модуля")
    {
        GetData = stage => new CRUDQuerySingleRequest
        {
            Filter = QB.Filter("And", QB.Condition("string", "Name", "Equal", InitObject.Module)),
            Default = true
        },
        GetNextStage = result =>
        {
            Context.Image = result.Model;
            // An explicit version wins, and an empty string counts as absent. Example: Version
            // null, image CurrentVersion "1.4" → "1.4". If no image is found, Image is null,
            // Version stays empty, and the process fails with ModuleVersionMissing.
            Context.Version = string.IsNullOrEmpty(InitObject.Version) ? Context.Image?.CurrentVersion : InitObject.Version;

            if (string.IsNullOrEmpty(Context.Version))
            {
                Error = SALError.Create(HubCommonContoursModulesEnableErrors.ModuleVersionMissing,
                    $"Версия модуля {InitObject.Module} не указана, а у образа '{InitObject.Module}' в реестре текущей версии нет");
                return Failed;
            }

            return OperationAdd;
        }
    };

    public CRUDAdd<ServerOperationEntity> OperationAdd() => new CRUDAdd<ServerOperationEntity>("Журналируем включение модуля")
    {
        GetData = stage => new ServerOperationEntity
        {
            ServerId = Context.Server!.Id,
            ContourId = Context.Contour!.Id,
            Type = "Contour.Modules.Enable",
            Status = "running",
            ProcessId = (long)Session["ProcessId"],
            Summary = $"{Context.Project!.Name}/{Context.Contour.Name}: модуль {InitObject.Module} {Context.Version}"
        },
        GetNextStage = result =>
        {
            Context.OperationId = result.Model.Id;
            // Project p, contour c, module files and operation 7 give module_p-c_files_7.
            // OperationLogFile and the script stage both use this name.
            Context.LogName = $"module_{Context.Project!.Name}-{Context.Contour!.Name}_{InitObject.Module}_{Context.OperationId}";
            return OperationLogFile;
        }
    };

    public CRUDUpdate<ServerOperationEntity> OperationLogFile() => new CRUDUpdate<ServerOperationEntity>("Путь лога в журнал")
    {
        // Лог операции агент пишет в /var/lib/sal-agent/operations
        GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
            .Set(x => x.LogFile, $"/var/lib/sal-agent/operations/{Context.LogName}.log"),
        GetNextStage = result => EnableModule
    };

    public ScriptDefinition EnableModule() => new ScriptDefinition("Включаем модуль")
    {
        Script = "set -euo pipefail\n"
            + ". /deploy/scripts/lib.sh\n"
            + "resolve_contour \"$1\" \"$2\"\n"
            + "require_contour\n"
            + "load_env\n"
            + "MODULE=\"$3\"; VERSION=\"$4\"\n"
            + "# Модуль — профиль compose контура: из EXTRA_PROFILES его сервис видят запуск,\n"
            + "# update-service.sh, адаптеры релиза и удаление\n"
            + "case \",${EXTRA_PROFILES:-},\" in\n"
            + "    *\",$MODULE,\"*) say \"профиль $MODULE уже в .env\" ;;\n"
            + "    *)\n"
            + "        ( umask 077; : > \"$DIR/.env.new\" )\n"
            + "        grep -v '^EXTRA_PROFILES=' \"$DIR/.env\" > \"$DIR/.env.new\" || true\n"
            + "        echo \"EXTRA_PROFILES=${EXTRA_PROFILES:+$EXTRA_PROFILES,}$MODULE\" >> \"$DIR/.env.new\"\n"
            + "        mv \"$DIR/.env.new\" \"$DIR/.env\"\n"
            + "        say \"профиль $MODULE добавлен в .env\"\n"
            + "        ;;\n"
            + "esac\n"
            + "# Том модуля files: байты файлов — здесь, их архивируют снапшоты\n"
            + "[ \"$MODULE\" != \"files\" ] || mkdir -p \"$DIR/data/files\"\n"
            + "# Версия и подъём сервиса — тем же путём, что у кнопки сервиса (реестр, .env, --no-deps)\n"
            + "/deploy/scripts/update-service.sh \"$PROJECT\" \"$CONTOUR\" \"$MODULE\" \"$VERSION\"\n"
            + "say \"модуль $MODULE включён, версия $VERSION\"",
        GetData = stage =>
        {
            // Args fill $1..$4 in the script in this order. The agent is chosen by server name,
            // and the step gets ten minutes.
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = Context.Server!.Name;
            return new
            {
                Args = new[] { Context.Project!.Name, Context.Contour!.Name, InitObject.Module, Context.Version },
                LogName = Context.LogName,
                Step = "EnableModule",
                Timeout = "00:10:00"
            };
        },
        GetNextStage = () => OperationSucceed,
        GetNextErrorStage = () => OperationFail
    };

    public CRUDUpdate<ServerOperationEntity> OperationSucceed() => new CRUDUpdate<ServerOperationEntity>("Закрываем журнал успехом")
    {
        GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
            .Set(x => x.Status, "succeeded")
            .Set(x => x.Summary, $"{Context.Project!.Name}/{Context.Contour!.Name}: модуль {InitObject.Module} {Context.Version} включён")
            .Set(x => x.FinishedAt, DateTime.UtcNow),
        GetNextStage = result => Success
    };

    /// <summary>
    /// The failure summary carries the module, the resolved version and the error message, or
    /// nothing after the dash if Error is null.
    /// </summary>
    public CRUDUpdate<ServerOperationEntity> OperationFail() => new CRUDUpdate<ServerOperationEntity>("Закрываем журнал ошибкой")
    {
        GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
            .Set(x => x.Status, "failed")
            .Set(x => x.Summary, $"{Context.Project!.Name}/{Context.Contour!.Name}: модуль {InitObject.Module} {Context.Version} — {Error?.Message}")
            .Set(x => x.FinishedAt, DateTime.UtcNow),
        GetNextStage = result => Failed
    };
}
