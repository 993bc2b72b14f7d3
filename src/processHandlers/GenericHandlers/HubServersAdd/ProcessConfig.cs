/*
 * Declares the process settings for Hub.Servers.Add. It takes three string inputs and returns the
 * new server's ServerId as a long. One named error covers a server name that is already taken.
 */
using ProcessHandler.Core.Settings;
using SAL.Schema;

namespace GenericHandlers.HubServersAdd;

public static class HubServersAddProcessConfig
{
    /// <summary>
    /// ProcessName and Method must match the string in the handler's Command attribute. None of the
    /// three inputs sets IsRequired, unlike the agent log config.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        ProcessName = "Hub.Servers.Add",
        Method = "Hub.Servers.Add",
        HandlerType = "Execute",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new PropertyConfig { Name = "Name", Type = "string" },
            new PropertyConfig { Name = "Address", Type = "string" },
            new PropertyConfig { Name = "Description", Type = "string" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "ServerId", Type = "long" }
        ],
        ErrorsDto =
        [
            new ErrorConfig { Code = "NameAlreadyExists", Description = "Сервер с таким именем уже есть" }
        ]
    };
}
