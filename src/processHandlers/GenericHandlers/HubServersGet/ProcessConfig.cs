/*
 * Configures fetching one server by Id. The server comes back as a JObject under Server, and
 * ServerNotFound is the only declared error.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersGet;

public static class HubServersGetProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Get",
        Method = "Hub.Servers.Get",
        HandlerType = "Execute",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new PropertyConfig { Name = "Id", Type = "long" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "Server", Type = "JObject" }
        ],
        ErrorsDto =
        [
            new ErrorConfig { Code = "ServerNotFound", Description = "Сервера нет — удалён или ссылка устарела" }
        ]
    };
}
