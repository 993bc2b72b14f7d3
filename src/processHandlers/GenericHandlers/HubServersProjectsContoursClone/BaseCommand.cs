/*
 * Maps Hub.Servers.Projects.Contours.Clone onto a BaseFrontHandlerAsync handler, in line with the
 * HandlerType "Async" in its config.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersProjectsContoursClone;

[Command("Hub.Servers.Projects.Contours.Clone", Exposure.Public)]
public class HubServersProjectsContoursCloneFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubServersProjectsContoursCloneFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursCloneProcessConfig.Value)
    { }
}
