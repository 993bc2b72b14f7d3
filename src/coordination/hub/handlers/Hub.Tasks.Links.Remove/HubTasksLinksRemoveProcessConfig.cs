/*
 * Declares the Async-type Hub.Tasks.Links.Remove command, which takes a link id and returns the
 * removed IssueLinkEntity. It binds that config to a handler deriving from BaseFrontHandlerAsync.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubTasksLinksRemove;

public static class HubTasksLinksRemoveProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "Hub.Tasks.Links.Remove",
        HandlerType = "Async",
        ProcessName = "Hub.Tasks.Links.Remove",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = [new() { Name = "Id", Type = "long" }],
        ResultDto = [new() { Name = "Link", Type = "IssueLinkEntity" }],
        ErrorsDto =
        [
            new()
            {
                // LinkNotFound is the only declared failure; its message says there is nothing to
                // remove.
                Code = "LinkNotFound",
                Description = "Связи нет — удалять нечего"
            }
        ]
    };
}

[Command("Hub.Tasks.Links.Remove", Exposure.FrontExecute)]
public class HubTasksLinksRemoveFrontHandlerAsync(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerAsync(scope,
        HubTasksLinksRemoveProcessConfig.Value);
