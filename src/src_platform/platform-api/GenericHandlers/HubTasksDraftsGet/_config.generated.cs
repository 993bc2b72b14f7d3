/*
 * Declares the task drafts query as an Execute handler. A static config lists the inputs, the
 * three string results and the errors, and the handler class forwards it with the lifetime scope
 * to its base.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubTasksDraftsGet;

public static class HubTasksDraftsGetProcessConfig
{
    /// <summary>
    /// Project, Category and TypeName are free strings that narrow the request beside IssueId.
    /// Three of the four errors cover contour trouble: the task has no contour, the contour is
    /// stopped, or the contour is gone. Their descriptions each point the caller to the git view
    /// instead. Contour, Git and Draft all come back as strings.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Tasks.Drafts.Get",
        HandlerType = "Execute",
        ProcessName = "Hub.Tasks.Drafts.Get",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "IssueId", Type = "long" },
            new PropertyConfig { Name = "Project", Type = "string" },
            new PropertyConfig { Name = "Category", Type = "string" },
            new PropertyConfig { Name = "TypeName", Type = "string" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "Contour", Type = "string" },
            new PropertyConfig { Name = "Git", Type = "string" },
            new PropertyConfig { Name = "Draft", Type = "string" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "TaskNotFound", Description = "Задачи нет — удалена или ссылка устарела" },
            new ErrorConfig { Code = "TaskHasNoContour", Description = "У задачи нет контура — черновиков нет, смотреть git" },
            new ErrorConfig { Code = "ContourStopped", Description = "Контур задачи остановлен — доступен просмотр из git" },
            new ErrorConfig { Code = "ContourNotFound", Description = "Контура задачи больше нет — доступен просмотр из git" },
        },
    };
}

[Command("Hub.Tasks.Drafts.Get", Exposure.ClientExternalAndClientInternal)]
public class HubTasksDraftsGetFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubTasksDraftsGetFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubTasksDraftsGetProcessConfig.Value) { }
}
