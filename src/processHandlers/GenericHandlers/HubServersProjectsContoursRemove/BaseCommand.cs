/*
 * Maps Hub.Servers.Projects.Contours.Remove onto a BaseFrontHandlerAsync handler, in line with the
 * HandlerType "Async" in its config.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersProjectsContoursRemove;

[Command("Hub.Servers.Projects.Contours.Remove", Exposure.Public)]
public class HubServersProjectsContoursRemoveFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubServersProjectsContoursRemoveFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursRemoveProcessConfig.Value)
    { }
}
