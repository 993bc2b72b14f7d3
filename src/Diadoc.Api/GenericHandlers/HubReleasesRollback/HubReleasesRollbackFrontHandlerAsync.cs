/*
 * Declares the async command "Hub.Releases.Rollback", which takes an install back to its saved
 * point. The handler only passes this config and its Autofac scope to BaseFrontHandlerAsync.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubReleasesRollback;

public static class HubReleasesRollbackProcessConfig
{
    /// <summary>
    /// InstallId is the only input. The result names the version it RolledBackTo and gives an
    /// OperationId. Per the error texts, only installs in phase1_done, failed or aborted qualify,
    /// so an install that is still running must be aborted first. The install must also have
    /// reached a snapshot, and that snapshot must still exist and be ready.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Releases.Rollback",
        HandlerType = "Async",
        ProcessName = "Hub.Releases.Rollback",
        CommandDto =
        [
            new PropertyConfig { Name = "InstallId", Type = "long" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "InstallId", Type = "long" },
            new PropertyConfig { Name = "RolledBackTo", Type = "string" },
            new PropertyConfig { Name = "OperationId", Type = "long" }
        ],
        SaveManual = true,
        SaveCompleted = true,
        ErrorsDto =
        [
            new ErrorConfig { Code = "InstallNotFound", Description = "Установки нет — удалена или ссылка устарела" },
            new ErrorConfig { Code = "InstallNotRollbackable", Description = "Откатываются установки phase1_done, failed или aborted; идущую — сначала прервать" },
            new ErrorConfig { Code = "NoRollbackPoint", Description = "Установка не дошла до снапшота — точки отката нет" },
            new ErrorConfig { Code = "SnapshotMissing", Description = "Снапшота отката нет или он не ready" }
        ]
    };
}

[Command("Hub.Releases.Rollback", Exposure.Public)]
public class HubReleasesRollbackFrontHandlerAsync(ILifetimeScope scope)
    : BaseFrontHandlerAsync(scope, HubReleasesRollbackProcessConfig.Value);
