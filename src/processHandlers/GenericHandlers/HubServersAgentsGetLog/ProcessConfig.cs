/*
 * Describes reading part of a named agent log, starting from an optional Offset. Agent and LogName
 * are required. The result holds the text chunk, an Offset and whether the log exists.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersAgentsGetLog;

public static class HubServersAgentsGetLogProcessConfig
{
    /// <summary>
    /// SaveManual and SaveCompleted stay unset here, as they do in the operation log config. Every
    /// other config in this folder sets them. Offset is both an input and an output, so a caller
    /// can pass the returned value back to read further.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Agents.GetLog",
        Method = "Hub.Servers.Agents.GetLog",
        HandlerType = "Execute",
        CommandDto =
        [
            new PropertyConfig { Name = "Agent", Type = "string", IsRequired = true },
            new PropertyConfig { Name = "LogName", Type = "string", IsRequired = true },
            new PropertyConfig { Name = "Offset", Type = "long" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "Chunk", Type = "string" },
            new PropertyConfig { Name = "Offset", Type = "long" },
            new PropertyConfig { Name = "Exists", Type = "bool" }
        ],
        ErrorsDto =
        [
            new ErrorConfig { Code = "LogNameInvalid", Description = "Имя лога — только буквы, цифры, «.», «_», «-» (без каталогов)" },
            new ErrorConfig { Code = "AgentNotFound", Description = "Агента нет: не builder_main и не сервер реестра" }
        ]
    };
}
