/*
 * Declares the task-artifacts query with the Execute handler kind, through a static config and a
 * handler class that forwards it to its base.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubTasksArtifactsGet;

public static class HubTasksArtifactsGetProcessConfig
{
    /// <summary>
    /// IssueId and ProjectId are both long?, so the schema lets either be omitted. A matching
    /// not-found code is declared for each: TaskNotFound and ProjectNotFound. The result pairs a
    /// Contour string with an untyped Items JArray.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Tasks.Artifacts.Get",
        HandlerType = "Execute",
        ProcessName = "Hub.Tasks.Artifacts.Get",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "IssueId", Type = "long?" },
            new PropertyConfig { Name = "ProjectId", Type = "long?" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "Contour", Type = "string" },
            new PropertyConfig { Name = "Items", Type = "JArray" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "TaskNotFound", Description = "Задачи нет — удалена или ссылка устарела" },
            new ErrorConfig { Code = "ProjectNotFound", Description = "Проекта нет — удалён или ссылка устарела" },
        },
    };
}

[Command("Hub.Tasks.Artifacts.Get", Exposure.ClientExternalAndClientInternal)]
public class HubTasksArtifactsGetFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubTasksArtifactsGetFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubTasksArtifactsGetProcessConfig.Value) { }
}
