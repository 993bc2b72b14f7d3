/*
 * Declares the task status-change command as an Async handler. A static config sets the inputs,
 * the result and a longer error list than any other task command here. The handler class forwards
 * it with the lifetime scope to BaseFrontHandlerAsync.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubTasksChangeState;

public static class HubTasksChangeStateProcessConfig
{
    /// <summary>
    /// Status is a plain string, so the schema does not limit the target value. Seven errors are
    /// declared: a missing task; a transition that is not allowed from the current status; a part
    /// marked while its parent is not in work; a task with unmarked parts; a task that depends on
    /// unfinished tasks; drafts in the task's contour with an unresolved branch conflict; and
    /// uncommitted drafts there. The result echoes Id with the new Status.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Tasks.ChangeState",
        HandlerType = "Async",
        ProcessName = "Hub.Tasks.ChangeState",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "Id", Type = "long" },
            new PropertyConfig { Name = "Status", Type = "string" },
            new PropertyConfig { Name = "Comment", Type = "string" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "Id", Type = "long" },
            new PropertyConfig { Name = "Status", Type = "string" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "TaskNotFound", Description = "Задачи нет — удалена или ссылка устарела" },
            new ErrorConfig { Code = "TaskTransitionDenied", Description = "Переход из текущего статуса в запрошенный не разрешён" },
            new ErrorConfig { Code = "PartParentNotInWork", Description = "Часть отмечается, только пока родитель в работе" },
            new ErrorConfig { Code = "TaskHasOpenParts", Description = "У задачи есть неотмеченные части" },
            new ErrorConfig { Code = "TaskBlocked", Description = "Задача зависит от незавершённых задач" },
            new ErrorConfig { Code = "TaskHasConflicts", Description = "В контуре задачи драфты с неразрешённым конфликтом ветки" },
            new ErrorConfig { Code = "TaskHasDrafts", Description = "В контуре задачи есть незакоммиченные драфты" },
        },
    };
}

[Command("Hub.Tasks.ChangeState", Exposure.ClientExternalAndClientInternal)]
public class HubTasksChangeStateFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubTasksChangeStateFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubTasksChangeStateProcessConfig.Value) { }
}
