/*
 * Configures linking an existing project to an existing server. The new link's id comes back as
 * ServerProjectId.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersProjectsAdd;

public static class HubServersProjectsAddProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Projects.Add",
        Method = "Hub.Servers.Projects.Add",
        HandlerType = "Execute",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new PropertyConfig { Name = "ServerId", Type = "long" },
            new PropertyConfig { Name = "ProjectId", Type = "long" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "ServerProjectId", Type = "long" }
        ],
        ErrorsDto =
        [
            new ErrorConfig { Code = "ServerNotFound", Description = "Сервера нет — удалён или ссылка устарела" },
            new ErrorConfig { Code = "ProjectNotFound", Description = "Проекта нет — удалён или ссылка устарела" },
            new ErrorConfig { Code = "LinkAlreadyExists", Description = "Проект уже развёрнут на сервере" }
        ]
    };
}
