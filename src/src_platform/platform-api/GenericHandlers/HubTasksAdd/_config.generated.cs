/*
 * Declares the task-creation command as an Async handler. A static config lists the inputs, the
 * result and the single declared error. A handler class with an empty body passes the config and
 * the lifetime scope to BaseFrontHandlerAsync.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubTasksAdd;

public static class HubTasksAddProcessConfig
{
    /// <summary>
    /// AssigneeAuthId and ReviewerAuthId are typed long?, so either may be left null. Title,
    /// Description, Kind and Slug are unconstrained strings. The result returns the new IssueId
    /// with Branch and Status as strings. The only declared error is for a project that is missing.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Tasks.Add",
        HandlerType = "Async",
        ProcessName = "Hub.Tasks.Add",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "ProjectId", Type = "long" },
            new PropertyConfig { Name = "Title", Type = "string" },
            new PropertyConfig { Name = "Description", Type = "string" },
            new PropertyConfig { Name = "Kind", Type = "string" },
            new PropertyConfig { Name = "AssigneeAuthId", Type = "long?" },
            new PropertyConfig { Name = "ReviewerAuthId", Type = "long?" },
            new PropertyConfig { Name = "Slug", Type = "string" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "IssueId", Type = "long" },
            new PropertyConfig { Name = "Branch", Type = "string" },
            new PropertyConfig { Name = "Status", Type = "string" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "ProjectNotFound", Description = "Проекта нет — удалён или ссылка устарела" },
        },
    };
}

[Command("Hub.Tasks.Add", Exposure.ClientExternalAndClientInternal)]
public class HubTasksAddFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubTasksAddFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubTasksAddProcessConfig.Value) { }
}
