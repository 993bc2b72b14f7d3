using System;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Release;
using CRUD.Models.Server;

namespace ELTATIX.Sources.PROCESS;

// Два входа, две роли (ADR-2): хаб main стартует с { ReleaseId, ContourId } — откуда
// приходят Version и ProjectId; спрашивать их у вызывающего значит позволить соврать.
public class HubReleasesInstallInitObject
{
    public long ReleaseId { get; set; }
    public long ContourId { get; set; }
}

// Context — тот же объект, что в ноде (вход дополняется шагами). SnapshotName, OperationId,
// LogName, LogFile, MaintenanceSectionId, PrevAppVersion заполняются WFCombine — UI их не шлёт.
public class HubReleasesInstallContext
{
    public ReleaseEntity? Release { get; set; }
    public ContourEntity? Contour { get; set; }
    public ServerEntity? Server { get; set; }
    public ProjectEntity? Project { get; set; }
    public string? ContourTag { get; set; }

    // Версия, сообщённая контуром до установки: против неё Rollback возвращает на
    // contours.app_version при рассинхроне. null — контур не ответил: установка запрещена.
    public string? PrevAppVersion { get; set; }

    // Rollback возвращает этот id в contours.applied_release_id.
    public long? PrevReleaseId { get; set; }

    // Две проекции того же события установки (ADR-6): InstallId — ключ записи installs;
    // InstallStartedAt — единый timestamp события.
    public long InstallId { get; set; }
    public DateTime InstallStartedAt { get; set; }

    public string? SnapshotName { get; set; }
    public long OperationId { get; set; }
    public string? LogName { get; set; }
    public string? LogFile { get; set; }
    public string? LogTail { get; set; }
    public string? MaintenanceSectionId { get; set; }
    public DateTime? MaintenanceStamp { get; set; }
    public string? MigrationSummary { get; set; }
}

// PrevAppVersion — версия, которую отдала платформа до установки, = точка отката (#30).
public class HubReleasesInstallProcessResult
{
    public long InstallId { get; set; }
    public string? SnapshotName { get; set; }
    public string? PrevAppVersion { get; set; }
    /// <summary>
    /// The context has no Version field; per the note on the init object, it comes from the
    /// release, never from the caller.
    /// </summary>
    public string? Version { get; set; }
    // ADR-7: идентификатор операции лога — тот же ключ, что в installs.operation_id.
    public long OperationId { get; set; }
}

/// <summary>
/// The string value is the code itself and matches the constant's name; the Description attribute
/// holds the message text.
/// </summary>
public class HubReleasesInstallErrors
{
    [System.ComponentModel.Description("Релиза нет — удалён или ссылка устарела")]
    public const string ReleaseNotFound = "ReleaseNotFound";

    [System.ComponentModel.Description("Контура нет — снесён или ссылка устарела")]
    public const string ContourNotFound = "ContourNotFound";

    [System.ComponentModel.Description("Релизы ставятся только на sealed-контур")]
    public const string ContourNotSealed = "ContourNotSealed";

    [System.ComponentModel.Description("Релиз и контур из разных проектов")]
    public const string ProjectMismatch = "ProjectMismatch";

    /// <summary>
    /// Only built, testing and approved releases are installable; any other status gets this code.
    /// </summary>
    [System.ComponentModel.Description("Ставятся релизы built, testing или approved")]
    public const string ReleaseNotInstallable = "ReleaseNotInstallable";

    [System.ComponentModel.Description("Установка требует работающий контур")]
    public const string ContourNotRunning = "ContourNotRunning";

    /// <summary>
    /// Only one install may run on a contour at a time; the message offers waiting, aborting or
    /// rolling back.
    /// </summary>
    [System.ComponentModel.Description("На контуре уже идёт установка — дождитесь, прервите или откатите")]
    public const string InstallInFlight = "InstallInFlight";

    /// <summary>
    /// Per the descriptions, this code means the version check got no answer, and
    /// PrevVersionUnknown means no version was reported; both stop the install before it starts.
    /// </summary>
    [System.ComponentModel.Description("Контур не ответил на сверку версии — установка не начиналась")]
    public const string ContourUnreachable = "ContourUnreachable";

    [System.ComponentModel.Description("Контур не сообщил версию — без точки отката установка запрещена")]
    public const string PrevVersionUnknown = "PrevVersionUnknown";

    [System.ComponentModel.Description("Эта версия уже работает на контуре")]
    public const string AlreadyInstalled = "AlreadyInstalled";
}
