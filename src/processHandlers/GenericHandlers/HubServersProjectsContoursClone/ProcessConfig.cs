/*
 * Configures the asynchronous clone of a source contour into a new one. Inputs pick the name,
 * mode, branch or version, data source, databases, admin public key, hub inclusion and modules.
 * The result returns the new ContourId, an AdminPasswordBlob, a SnapshotName and an OperationId.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersProjectsContoursClone;

public static class HubServersProjectsContoursCloneProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Projects.Contours.Clone",
        Method = "Hub.Servers.Projects.Contours.Clone",
        HandlerType = "Async",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new PropertyConfig { Name = "SourceContourId", Type = "long" },
            new PropertyConfig { Name = "Name", Type = "string" },
            new PropertyConfig { Name = "Mode", Type = "string" },
            new PropertyConfig { Name = "Branch", Type = "string" },
            new PropertyConfig { Name = "Version", Type = "string" },
            new PropertyConfig { Name = "Data", Type = "string" },
            new PropertyConfig { Name = "Databases", Type = "JArray" },
            new PropertyConfig { Name = "AdminPubKey", Type = "string" },
            new PropertyConfig { Name = "WithHub", Type = "bool" },
            new PropertyConfig { Name = "Modules", Type = "string[]" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "ContourId", Type = "long" },
            new PropertyConfig { Name = "AdminPasswordBlob", Type = "string" },
            new PropertyConfig { Name = "SnapshotName", Type = "string" },
            new PropertyConfig { Name = "OperationId", Type = "long" }
        ],
        ErrorsDto =
        [
            new ErrorConfig { Code = "ContourNotFound", Description = "Контура-источника нет — снесён или ссылка устарела" },
            new ErrorConfig { Code = "ModeInvalid", Description = "Режим клона — dynamic или sealed" },
            new ErrorConfig { Code = "BranchRequired", Description = "Для dynamic-клона нужна ветка (у источника её нет)" },
            new ErrorConfig { Code = "VersionRequired", Description = "Для sealed-клона нужна версия (у источника её нет)" },
            new ErrorConfig { Code = "DataInvalid", Description = "Данные клона — snapshot, fresh или none" },
            new ErrorConfig { Code = "AdminPubKeyRequired", Description = "Нужен публичный ключ для пароля администратора" },
            new ErrorConfig { Code = "ContourAlreadyExists", Description = "Контур с таким именем у пары сервер-проект уже есть" }
        ]
    };
}
