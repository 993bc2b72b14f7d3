/*
 * Configures the asynchronous deploy sync of one server. A required ServerId and an optional Ref
 * go in. An OperationId, LogName and Commit come back.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersDeploySync;

public static class HubServersDeploySyncProcessConfig
{
    /// <summary>
    /// HandlerType "Async" must stay in line with the handler's base class. The OperationId output
    /// has the same name and type as the input of Hub.Servers.Operations.GetLog.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Deploy.Sync",
        Method = "Hub.Servers.Deploy.Sync",
        HandlerType = "Async",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new PropertyConfig { Name = "ServerId", Type = "long", IsRequired = true },
            new PropertyConfig { Name = "Ref", Type = "string" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "OperationId", Type = "long" },
            new PropertyConfig { Name = "LogName", Type = "string" },
            new PropertyConfig { Name = "Commit", Type = "string" }
        ],
        ErrorsDto =
        [
            new ErrorConfig { Code = "ServerNotFound", Description = "Сервера нет — удалён или ссылка устарела" }
        ]
    };
}
