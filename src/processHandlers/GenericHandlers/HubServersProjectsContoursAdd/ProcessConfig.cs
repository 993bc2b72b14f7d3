/*
 * Configures registering a contour for a server and project pair. It takes a name, domain, mode,
 * branch and app version, and returns the new ContourId. The Create, Cert, Restart and Remove
 * configs take a ContourId as input.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersProjectsContoursAdd;

public static class HubServersProjectsContoursAddProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Projects.Contours.Add",
        Method = "Hub.Servers.Projects.Contours.Add",
        HandlerType = "Execute",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new PropertyConfig { Name = "ServerId", Type = "long" },
            new PropertyConfig { Name = "ProjectId", Type = "long" },
            new PropertyConfig { Name = "Name", Type = "string" },
            new PropertyConfig { Name = "Domain", Type = "string" },
            new PropertyConfig { Name = "Mode", Type = "string" },
            new PropertyConfig { Name = "Branch", Type = "string" },
            new PropertyConfig { Name = "AppVersion", Type = "string" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "ContourId", Type = "long" }
        ],
        ErrorsDto =
        [
            new ErrorConfig { Code = "ServerNotFound", Description = "Сервера нет — удалён или ссылка устарела" },
            new ErrorConfig { Code = "ProjectNotFound", Description = "Проекта нет — удалён или ссылка устарела" },
            new ErrorConfig { Code = "BranchRequired", Description = "Для dynamic-контура обязательна ветка" },
            new ErrorConfig { Code = "AppVersionRequired", Description = "Для sealed-контура обязательна версия" },
            new ErrorConfig { Code = "ServerProjectMissing", Description = "Проект не развёрнут на сервере — сначала Hub.Servers.Projects.Add" },
            new ErrorConfig { Code = "ContourAlreadyExists", Description = "Контур с таким именем у пары сервер-проект уже есть" }
        ]
    };
}
