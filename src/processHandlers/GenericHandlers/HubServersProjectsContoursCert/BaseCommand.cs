/*
 * Maps Hub.Servers.Projects.Contours.Cert onto a BaseFrontHandlerAsync handler, in line with the
 * HandlerType "Async" in its config.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersProjectsContoursCert;

[Command("Hub.Servers.Projects.Contours.Cert", Exposure.Public)]
public class HubServersProjectsContoursCertFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubServersProjectsContoursCertFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursCertProcessConfig.Value)
    { }
}
