/*
 * Configures reading an operation's log from an offset. It returns the chunk, the next Offset,
 * whether the log exists, whether the operation has Finished, and its Status as a string.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersOperationsGetLog;

public static class HubServersOperationsGetLogProcessConfig
{
    /// <summary>
    /// SaveManual and SaveCompleted are left unset, as in the agent log config. Finished and Status
    /// let a caller decide when to stop reading again.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Operations.GetLog",
        Method = "Hub.Servers.Operations.GetLog",
        HandlerType = "Execute",
        CommandDto =
        [
            new PropertyConfig { Name = "OperationId", Type = "long" },
            new PropertyConfig { Name = "Offset", Type = "long" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "Chunk", Type = "string" },
            new PropertyConfig { Name = "Offset", Type = "long" },
            new PropertyConfig { Name = "Exists", Type = "bool" },
            new PropertyConfig { Name = "Finished", Type = "bool" },
            new PropertyConfig { Name = "Status", Type = "string" }
        ],
        ErrorsDto =
        [
            new ErrorConfig { Code = "OperationNotFound", Description = "Операции нет — удалена или ссылка устарела" }
        ]
    };
}
