/*
 * Declares the Async-type Hub.Tasks.History.Get command, which takes one task id and returns its
 * rows as an IssueHistoryEntity array. It binds that config to a handler class deriving from
 * BaseFrontHandlerAsync.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubTasksHistoryGet;

public static class HubTasksHistoryGetProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "Hub.Tasks.History.Get",
        HandlerType = "Async",
        ProcessName = "Hub.Tasks.History.Get",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = [new() { Name = "IssueId", Type = "long" }],
        ResultDto = [new() { Name = "Rows", Type = "IssueHistoryEntity[]" }]
    };
}

/// <summary>
/// HandlerType "Async" in the config matches the async base class chosen here.
/// </summary>
[Command("Hub.Tasks.History.Get", Exposure.FrontExecute)]
public class HubTasksHistoryGetFrontHandlerAsync(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerAsync(scope, HubTasksHistoryGetProcessConfig.Value);
