/*
 * Maps Hub.Servers.Projects.Contours.Add onto an Execute-style front handler, so registering a
 * contour is not set up as an async process.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersProjectsContoursAdd;

[Command("Hub.Servers.Projects.Contours.Add", Exposure.Public)]
public class HubServersProjectsContoursAddFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersProjectsContoursAddFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursAddProcessConfig.Value)
    { }
}
