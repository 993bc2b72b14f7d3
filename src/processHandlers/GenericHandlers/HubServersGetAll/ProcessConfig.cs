/*
 * Configures listing all servers. It sets no CommandDto and no ErrorsDto, and the whole list comes
 * back as one JArray named Servers.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersGetAll;

public static class HubServersGetAllProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.GetAll",
        Method = "Hub.Servers.GetAll",
        HandlerType = "Execute",
        SaveManual = true,
        SaveCompleted = true,
        ResultDto =
        [
            new PropertyConfig { Name = "Servers", Type = "JArray" }
        ]
    };
}
