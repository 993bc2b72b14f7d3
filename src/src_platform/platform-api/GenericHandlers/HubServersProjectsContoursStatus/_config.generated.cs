/*
 * Declares the contour status query as an Execute handler, built from a static config and a
 * handler class that hands it to BaseFrontHandlerExecute.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubServersProjectsContoursStatus;

public static class HubServersProjectsContoursStatusProcessConfig
{
    /// <summary>
    /// Unlike its sibling contour commands, this config sets neither SaveManual nor SaveCompleted,
    /// so both keep whatever default FrontProcessConfig gives them. Containers is typed as a loose
    /// JToken rather than an array, next to a plain Online flag.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Servers.Projects.Contours.Status",
        HandlerType = "Execute",
        ProcessName = "Hub.Servers.Projects.Contours.Status",
        CommandDto = new[]
        {
            new PropertyConfig { Name = "ContourId", Type = "long" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "Online", Type = "bool" },
            new PropertyConfig { Name = "Containers", Type = "JToken" }
        },
        ErrorsDto = new[]
        {
            new ErrorConfig { Code = "ContourNotFound", Description = "Контура нет — снесён или ссылка устарела" },
        },
    };
}

[Command("Hub.Servers.Projects.Contours.Status", Exposure.ClientExternalAndClientInternal)]
public class HubServersProjectsContoursStatusFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersProjectsContoursStatusFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursStatusProcessConfig.Value) { }
}
