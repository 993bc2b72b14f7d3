/*
 * Declares the single-task read as an Async handler: a static config and a handler class that
 * passes it, with the Autofac scope, to BaseFrontHandlerAsync.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubTasksGet;

public static class HubTasksGetProcessConfig
{
    /// <summary>
    /// The result mixes domain types named as strings (IssueEntity, an IssueLinkEntity array) with
    /// nullable values and untyped JArrays. Version is a long? and SnapshotAt a DateTime?, so both
    /// may be null. Commits, Changes and Drafts are the JArrays. A Snapshot bool sits beside
    /// SnapshotAt. TaskNotFound is the only declared error.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Tasks.Get",
        HandlerType = "Async",
        ProcessName = "Hub.Tasks.Get",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "Id", Type = "long" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "Issue", Type = "IssueEntity" },
            new PropertyConfig { Name = "Version", Type = "long?" },
            new PropertyConfig { Name = "BaseBranch", Type = "string" },
            new PropertyConfig { Name = "Commits", Type = "JArray" },
            new PropertyConfig { Name = "Changes", Type = "JArray" },
            new PropertyConfig { Name = "Snapshot", Type = "bool" },
            new PropertyConfig { Name = "SnapshotAt", Type = "DateTime?" },
            new PropertyConfig { Name = "Drafts", Type = "JArray" },
            new PropertyConfig { Name = "Links", Type = "IssueLinkEntity[]" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "TaskNotFound", Description = "Задачи нет — удалена или ссылка устарела" }
        },
    };
}

[Command("Hub.Tasks.Get", Exposure.ClientExternalAndClientInternal)]
public class HubTasksGetFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubTasksGetFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubTasksGetProcessConfig.Value) { }
}
