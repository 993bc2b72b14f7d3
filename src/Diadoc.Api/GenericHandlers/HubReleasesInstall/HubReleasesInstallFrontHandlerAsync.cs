/*
 * Declares the async command "Hub.Releases.Install", which puts a release on a contour. The config
 * gives its input, its output and ten error codes. The handler gets all of its behavior from
 * BaseFrontHandlerAsync together with its Autofac scope.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubReleasesInstall;

public static class HubReleasesInstallProcessConfig
{
    /// <summary>
    /// The command takes ReleaseId and ContourId, and neither is flagged IsRequired. The result
    /// carries InstallId, SnapshotName and PrevAppVersion, which the error texts tie to the
    /// rollback point, plus the new Version and an OperationId. Per the error texts, the contour
    /// must be sealed, running and in the same project, with no other install in flight, and the
    /// release must be built, testing or approved. The contour must also answer the version check
    /// and report its current version, and an install of a version that is already running is
    /// refused.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Releases.Install",
        HandlerType = "Async",
        ProcessName = "Hub.Releases.Install",
        CommandDto =
        [
            new PropertyConfig { Name = "ReleaseId", Type = "long" },
            new PropertyConfig { Name = "ContourId", Type = "long" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "InstallId", Type = "long" },
            new PropertyConfig { Name = "SnapshotName", Type = "string" },
            new PropertyConfig { Name = "PrevAppVersion", Type = "string" },
            new PropertyConfig { Name = "Version", Type = "string" },
            new PropertyConfig { Name = "OperationId", Type = "long" }
        ],
        SaveManual = true,
        SaveCompleted = true,
        ErrorsDto =
        [
            new ErrorConfig { Code = "ReleaseNotFound", Description = "Релиза нет — удалён или ссылка устарела" },
            new ErrorConfig { Code = "ContourNotFound", Description = "Контура нет — снесён или ссылка устарела" },
            new ErrorConfig { Code = "ContourNotSealed", Description = "Релизы ставятся только на sealed-контур" },
            new ErrorConfig { Code = "ProjectMismatch", Description = "Релиз и контур из разных проектов" },
            new ErrorConfig { Code = "ReleaseNotInstallable", Description = "Ставятся релизы built, testing или approved" },
            new ErrorConfig { Code = "ContourNotRunning", Description = "Установка требует работающий контур" },
            new ErrorConfig { Code = "InstallInFlight", Description = "На контуре уже идёт установка — дождитесь, прервите или откатите" },
            new ErrorConfig { Code = "ContourUnreachable", Description = "Контур не ответил на сверку версии — установка не начиналась" },
            new ErrorConfig { Code = "PrevVersionUnknown", Description = "Контур не сообщил версию — без точки отката установка запрещена" },
            new ErrorConfig { Code = "AlreadyInstalled", Description = "Эта версия уже работает на контуре" }
        ]
    };
}

/// <summary>
/// Same command literal as Method and ProcessName; the class itself adds nothing beyond the base
/// constructor call.
/// </summary>
[Command("Hub.Releases.Install", Exposure.Public)]
public class HubReleasesInstallFrontHandlerAsync(ILifetimeScope scope)
    : BaseFrontHandlerAsync(scope, HubReleasesInstallProcessConfig.Value);
