/*
 * Maps Hub.Servers.Projects.Contours.Restart onto an Execute-style front handler. The Create, Cert
 * and Remove contour commands use BaseFrontHandlerAsync instead.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersProjectsContoursRestart;

[Command("Hub.Servers.Projects.Contours.Restart", Exposure.Public)]
public class HubServersProjectsContoursRestartFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersProjectsContoursRestartFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursRestartProcessConfig.Value)
    { }
}
