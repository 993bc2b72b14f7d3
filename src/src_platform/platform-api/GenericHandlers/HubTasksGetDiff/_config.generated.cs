/*
 * Declares the per-file diff query for a task as an Async handler. A static config describes the
 * request, the before/after result and the errors, and a handler class forwards it to
 * BaseFrontHandlerAsync.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubTasksGetDiff;

public static class HubTasksGetDiffProcessConfig
{
    /// <summary>
    /// Layer, Path and Kind are free strings. The errors cover a task with no branch yet, a Path
    /// that does not look like a layer file path, a repository missing from the code registry, and
    /// a layer that is not found or has no repository. The result echoes Layer and Path, and gives
    /// the BaseCommit and HeadCommit strings along with the file text Before and After.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Tasks.GetDiff",
        HandlerType = "Async",
        ProcessName = "Hub.Tasks.GetDiff",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "IssueId", Type = "long" },
            new PropertyConfig { Name = "Layer", Type = "string" },
            new PropertyConfig { Name = "Path", Type = "string" },
            new PropertyConfig { Name = "Kind", Type = "string" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "Layer", Type = "string" },
            new PropertyConfig { Name = "Path", Type = "string" },
            new PropertyConfig { Name = "BaseCommit", Type = "string" },
            new PropertyConfig { Name = "HeadCommit", Type = "string" },
            new PropertyConfig { Name = "Before", Type = "string" },
            new PropertyConfig { Name = "After", Type = "string" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "TaskNotFound", Description = "Задачи нет — удалена или ссылка устарела" },
            new ErrorConfig { Code = "TaskHasNoBranch", Description = "У задачи ещё нет ветки — сравнивать нечего" },
            new ErrorConfig { Code = "PathInvalid", Description = "Путь не похож на путь файла слоя" },
            new ErrorConfig { Code = "RepositoryUnknown", Description = "Репозитория нет в реестре кода" },
            new ErrorConfig { Code = "LayerUnknown", Description = "Слой не найден или без репозитория" },
        },
    };
}

/// <summary>
/// The attribute name is the same string as Method and ProcessName, and the base class matches the
/// Async handler kind, as in every file shown.
/// </summary>
[Command("Hub.Tasks.GetDiff", Exposure.ClientExternalAndClientInternal)]
public class HubTasksGetDiffFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubTasksGetDiffFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubTasksGetDiffProcessConfig.Value) { }
}
