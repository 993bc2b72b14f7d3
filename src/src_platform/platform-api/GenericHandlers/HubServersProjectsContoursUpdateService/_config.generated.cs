/*
 * Declares the command that updates one service inside a contour, using the Execute handler kind.
 * The static config describes the payloads, and the handler class passes it with the Autofac scope
 * to BaseFrontHandlerExecute.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubServersProjectsContoursUpdateService;

public static class HubServersProjectsContoursUpdateServiceProcessConfig
{
    /// <summary>
    /// Service and Version are free strings, so the schema does not constrain their format. The
    /// result has the same OperationId and LogTail pair as Start and Stop. The only declared error
    /// is a missing contour.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Servers.Projects.Contours.UpdateService",
        HandlerType = "Execute",
        ProcessName = "Hub.Servers.Projects.Contours.UpdateService",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "ContourId", Type = "long" },
            new PropertyConfig { Name = "Service", Type = "string" },
            new PropertyConfig { Name = "Version", Type = "string" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "OperationId", Type = "long" },
            new PropertyConfig { Name = "LogTail", Type = "string" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "ContourNotFound", Description = "Контура нет — снесён или ссылка устарела" },
        },
    };
}

/// <summary>
/// The command name matches Method and ProcessName exactly.
/// </summary>
[Command("Hub.Servers.Projects.Contours.UpdateService", Exposure.ClientExternalAndClientInternal)]
public class HubServersProjectsContoursUpdateServiceFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersProjectsContoursUpdateServiceFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursUpdateServiceProcessConfig.Value) { }
}
