/*
 * Declares the add-comment command for a task as an Async handler. A static config is forwarded by
 * the handler class to BaseFrontHandlerAsync.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubTasksCommentsAdd;

public static class HubTasksCommentsAddProcessConfig
{
    /// <summary>
    /// The result carries GroupId as a string, not a long like the other ids in these files.
    /// EmptyComment is declared as a separate error from TaskNotFound, for a comment with no text.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Tasks.Comments.Add",
        HandlerType = "Async",
        ProcessName = "Hub.Tasks.Comments.Add",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "IssueId", Type = "long" },
            new PropertyConfig { Name = "Text", Type = "string" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "GroupId", Type = "string" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "EmptyComment", Description = "Комментарий пустой" },
            new ErrorConfig { Code = "TaskNotFound", Description = "Задачи нет — удалена или ссылка устарела" },
        },
    };
}

[Command("Hub.Tasks.Comments.Add", Exposure.ClientExternalAndClientInternal)]
public class HubTasksCommentsAddFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubTasksCommentsAddFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubTasksCommentsAddProcessConfig.Value) { }
}
