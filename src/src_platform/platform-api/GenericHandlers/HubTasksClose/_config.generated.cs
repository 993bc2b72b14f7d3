/*
 * Declares the task close command as an Async handler, built from a static config and a handler
 * class that passes it to its base.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubTasksClose;

public static class HubTasksCloseProcessConfig
{
    /// <summary>
    /// Comment is an optional-looking string but is typed plainly, not nullable-annotated. The
    /// result adds a ContourRemoved flag beside Id and Status. TaskNotClosable covers a task that
    /// is in a release or already closed. TaskHasOpenParts covers a task with parts not yet closed.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Tasks.Close",
        HandlerType = "Async",
        ProcessName = "Hub.Tasks.Close",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "Id", Type = "long" },
            new PropertyConfig { Name = "Comment", Type = "string" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "Id", Type = "long" },
            new PropertyConfig { Name = "Status", Type = "string" },
            new PropertyConfig { Name = "ContourRemoved", Type = "bool" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "TaskNotFound", Description = "Задачи нет — удалена или ссылка устарела" },
            new ErrorConfig { Code = "TaskNotClosable", Description = "Задачу в этом статусе закрыть нельзя: в релизе или уже закрыта" },
            new ErrorConfig { Code = "TaskHasOpenParts", Description = "У задачи есть незакрытые части" },
        },
    };
}

[Command("Hub.Tasks.Close", Exposure.ClientExternalAndClientInternal)]
public class HubTasksCloseFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubTasksCloseFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubTasksCloseProcessConfig.Value) { }
}
