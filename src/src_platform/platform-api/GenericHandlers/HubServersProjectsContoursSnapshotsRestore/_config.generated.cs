/*
 * Declares the snapshot-restore command as an Async handler. A static config lists the input,
 * output and the errors this call may report. The handler class hands the config unchanged to
 * BaseFrontHandlerAsync with the Autofac scope.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubServersProjectsContoursSnapshotsRestore;

public static class HubServersProjectsContoursSnapshotsRestoreProcessConfig
{
    /// <summary>
    /// Databases is an untyped JArray naming the bases to restore. The three declared errors cover
    /// a missing snapshot, a snapshot that is not ready yet, and a requested base that is not in
    /// the snapshot. The result pairs the snapshot id with an OperationId.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Servers.Projects.Contours.Snapshots.Restore",
        HandlerType = "Async",
        ProcessName = "Hub.Servers.Projects.Contours.Snapshots.Restore",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "SnapshotId", Type = "long" },
            new PropertyConfig { Name = "Databases", Type = "JArray" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "SnapshotId", Type = "long" },
            new PropertyConfig { Name = "OperationId", Type = "long" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "SnapshotNotFound", Description = "Снапшота нет — удалён или ссылка устарела" },
            new ErrorConfig { Code = "SnapshotNotReady", Description = "Снапшот не готов — восстанавливать нечего" },
            new ErrorConfig { Code = "DatabaseNotInSnapshot", Description = "Запрошенной базы нет в снапшоте" },
        },
    };
}

/// <summary>
/// The attribute name, Method and ProcessName all carry the same string.
/// </summary>
[Command("Hub.Servers.Projects.Contours.Snapshots.Restore", Exposure.ClientExternalAndClientInternal)]
public class HubServersProjectsContoursSnapshotsRestoreFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubServersProjectsContoursSnapshotsRestoreFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursSnapshotsRestoreProcessConfig.Value) { }
}
