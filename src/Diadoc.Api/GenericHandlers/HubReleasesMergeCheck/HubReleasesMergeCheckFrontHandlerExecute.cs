/*
 * Declares "Hub.Releases.MergeCheck", an Execute-type command. Its base class,
 * BaseFrontHandlerExecute, matches that HandlerType and does all the work from this config and the
 * Autofac scope.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubReleasesMergeCheck;

public static class HubReleasesMergeCheckProcessConfig
{
    /// <summary>
    /// The command takes a ProjectId and an array of task numbers. It returns the Base branch, an
    /// overall Ok flag and a list of MergeCheckRow. Per the error texts, the tasks must exist,
    /// belong to the project and already have a branch. Hotfixes cut from master cannot be mixed
    /// with ordinary tasks cut from dev.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Releases.MergeCheck",
        HandlerType = "Execute",
        ProcessName = "Hub.Releases.MergeCheck",
        CommandDto =
        [
            new PropertyConfig { Name = "ProjectId", Type = "long" },
            new PropertyConfig { Name = "Tasks", Type = "long[]" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "Base", Type = "string" },
            new PropertyConfig { Name = "Ok", Type = "bool" },
            new PropertyConfig { Name = "Rows", Type = "List<MergeCheckRow>" }
        ],
        SaveManual = true,
        SaveCompleted = true,
        ErrorsDto =
        [
            new ErrorConfig { Code = "ReleaseTasksUnknown", Description = "Задач с такими номерами нет" },
            new ErrorConfig { Code = "ReleaseTasksNotReady", Description = "Проверяются задачи проекта, взятые в работу (с веткой)" },
            new ErrorConfig { Code = "ReleaseTasksMixed", Description = "Хотфиксы (от master) и обычные задачи (от dev) в один релиз не собираются" },
            new ErrorConfig { Code = "ProjectHasNoLayers", Description = "У проекта нет слоёв с репозиторием" }
        ]
    };
}

[Command("Hub.Releases.MergeCheck", Exposure.Public)]
public class HubReleasesMergeCheckFrontHandlerExecute(ILifetimeScope scope)
    : BaseFrontHandlerExecute(scope, HubReleasesMergeCheckProcessConfig.Value);
