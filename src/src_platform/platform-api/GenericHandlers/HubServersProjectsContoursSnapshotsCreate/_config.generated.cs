/*
 * Declares the contour snapshot-create command. A static process config holds the method name, the
 * Async handler kind, the save flags and the command, result and error payload shapes. A handler
 * class with no logic of its own passes that config, together with the Autofac lifetime scope, to
 * BaseFrontHandlerAsync.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubServersProjectsContoursSnapshotsCreate;

public static class HubServersProjectsContoursSnapshotsCreateProcessConfig
{
    /// <summary>
    /// Built once, when the class is first used, and shared by every handler instance. Kind is a
    /// plain string, so the schema does not limit its values. Databases is an untyped JArray.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Servers.Projects.Contours.Snapshots.Create",
        HandlerType = "Async",
        ProcessName = "Hub.Servers.Projects.Contours.Snapshots.Create",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "ContourId", Type = "long" },
            new PropertyConfig { Name = "Databases", Type = "JArray" },
            new PropertyConfig { Name = "Kind", Type = "string" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "SnapshotId", Type = "long" },
            new PropertyConfig { Name = "SnapshotName", Type = "string" },
            new PropertyConfig { Name = "SizeBytes", Type = "long" },
            new PropertyConfig { Name = "OperationId", Type = "long" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "ContourNotFound", Description = "Контура нет — снесён или ссылка устарела" },
        },
    };
}

/// <summary>
/// The command name here is the same string as Method and ProcessName in the config above, and all
/// three are kept identical.
/// </summary>
[Command("Hub.Servers.Projects.Contours.Snapshots.Create", Exposure.ClientExternalAndClientInternal)]
public class HubServersProjectsContoursSnapshotsCreateFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubServersProjectsContoursSnapshotsCreateFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursSnapshotsCreateProcessConfig.Value) { }
}
