/*
 * Configures enabling one module on a contour. ContourId and Module are required and Version is
 * optional. The version actually used comes back with the OperationId and LogName.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersProjectsContoursModulesEnable;

public static class HubServersProjectsContoursModulesEnableProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Projects.Contours.Modules.Enable",
        Method = "Hub.Servers.Projects.Contours.Modules.Enable",
        HandlerType = "Async",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new PropertyConfig { Name = "ContourId", Type = "long", IsRequired = true },
            new PropertyConfig { Name = "Module", Type = "string", IsRequired = true },
            new PropertyConfig { Name = "Version", Type = "string" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "OperationId", Type = "long" },
            new PropertyConfig { Name = "LogName", Type = "string" },
            new PropertyConfig { Name = "Version", Type = "string" }
        ],
        ErrorsDto =
        [
            new ErrorConfig { Code = "ContourNotFound", Description = "Контура нет — снесён или ссылка устарела" },
            new ErrorConfig { Code = "ModuleUnknown", Description = "Такого модуля контура нет (есть: files)" },
            new ErrorConfig { Code = "ModuleVersionMissing", Description = "Версия модуля не указана, а текущей версии у образа в реестре ещё нет" }
        ]
    };
}
