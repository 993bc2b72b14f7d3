/*
 * Declares the async command "Hub.Releases.Install.Abort". It is handled entirely by
 * BaseFrontHandlerAsync, using this config and the injected Autofac scope.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubReleasesInstallAbort;

public static class HubReleasesInstallAbortProcessConfig
{
    /// <summary>
    /// InstallId is required and Comment is not flagged. The result returns the InstallId with its
    /// resulting Status. Per the error texts, only an install whose status is installing can be
    /// aborted, and aborted installs then appear among the statuses that Hub.Releases.Rollback
    /// accepts.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Releases.Install.Abort",
        HandlerType = "Async",
        ProcessName = "Hub.Releases.Install.Abort",
        CommandDto =
        [
            new PropertyConfig { Name = "InstallId", Type = "long", IsRequired = true },
            new PropertyConfig { Name = "Comment", Type = "string" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "InstallId", Type = "long" },
            new PropertyConfig { Name = "Status", Type = "string" }
        ],
        SaveManual = true,
        SaveCompleted = true,
        ErrorsDto =
        [
            new ErrorConfig { Code = "InstallNotFound", Description = "Установки нет — удалена или ссылка устарела" },
            new ErrorConfig { Code = "InstallNotInstalling", Description = "Прервать можно только идущую установку (installing)" }
        ]
    };
}

[Command("Hub.Releases.Install.Abort", Exposure.Public)]
public class HubReleasesInstallAbortFrontHandlerAsync(ILifetimeScope scope)
    : BaseFrontHandlerAsync(scope, HubReleasesInstallAbortProcessConfig.Value);
