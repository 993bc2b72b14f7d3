/*
 * Maps Hub.Servers.Projects.Contours.Create onto a BaseFrontHandlerAsync handler, in line with the
 * HandlerType "Async" in its config.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersProjectsContoursCreate;

[Command("Hub.Servers.Projects.Contours.Create", Exposure.Public)]
public class HubServersProjectsContoursCreateFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubServersProjectsContoursCreateFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursCreateProcessConfig.Value)
    { }
}
