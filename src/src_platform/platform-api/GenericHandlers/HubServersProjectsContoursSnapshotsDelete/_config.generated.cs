/*
 * Declares the snapshot-delete command with the Execute handler kind. The static config describes
 * the payloads, and the handler class forwards it with the lifetime scope to
 * BaseFrontHandlerExecute.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubServersProjectsContoursSnapshotsDelete;

public static class HubServersProjectsContoursSnapshotsDeleteProcessConfig
{
    /// <summary>
    /// The result echoes back only the SnapshotId it was given. The one declared error is for a
    /// snapshot that no longer exists: deleted, or the link is stale.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Servers.Projects.Contours.Snapshots.Delete",
        HandlerType = "Execute",
        ProcessName = "Hub.Servers.Projects.Contours.Snapshots.Delete",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "SnapshotId", Type = "long" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "SnapshotId", Type = "long" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "SnapshotNotFound", Description = "Снапшота нет — удалён или ссылка устарела" },
        },
    };
}

[Command("Hub.Servers.Projects.Contours.Snapshots.Delete", Exposure.ClientExternalAndClientInternal)]
public class HubServersProjectsContoursSnapshotsDeleteFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersProjectsContoursSnapshotsDeleteFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursSnapshotsDeleteProcessConfig.Value) { }
}
