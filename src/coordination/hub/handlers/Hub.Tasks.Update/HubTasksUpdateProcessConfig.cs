/*
 * Declares the Async-type Hub.Tasks.Update command and binds it to a handler deriving from
 * BaseFrontHandlerAsync. The command is a version-checked edit of a task's title, description,
 * kind, assignee and reviewer. It returns the issue, a nullable Version and a Changed flag.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubTasksUpdate;

public static class HubTasksUpdateProcessConfig
{
    /// <summary>
    /// ExpectedVersion pairs with the VersionConflict error, whose message says the task was edited
    /// after it was opened. AssigneeAuthId and ReviewerAuthId are long?, so either may be sent as
    /// null.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "Hub.Tasks.Update",
        HandlerType = "Async",
        ProcessName = "Hub.Tasks.Update",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new() { Name = "Id", Type = "long" },
            new() { Name = "ExpectedVersion", Type = "long" },
            new() { Name = "Title", Type = "string" },
            new() { Name = "Description", Type = "string" },
            new() { Name = "Kind", Type = "string" },
            new() { Name = "AssigneeAuthId", Type = "long?" },
            new() { Name = "ReviewerAuthId", Type = "long?" }
        ],
        ResultDto =
        [
            new() { Name = "Issue", Type = "IssueEntity" },
            new() { Name = "Version", Type = "long?" },
            new() { Name = "Changed", Type = "bool" }
        ],
        ErrorsDto =
        [
            new()
            {
                Code = "TaskNotFound",
                Description = "Задачи нет — удалена или ссылка устарела"
            },
            new()
            {
                Code = "VersionConflict",
                Description = "Задачу правили после того, как её открыли"
            }
        ]
    };
}

[Command("Hub.Tasks.Update", Exposure.FrontExecute)]
public class HubTasksUpdateFrontHandlerAsync(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerAsync(scope, HubTasksUpdateProcessConfig.Value);
