/*
 * Maps Hub.Servers.Deploy.Sync onto a BaseFrontHandlerAsync handler, which matches the HandlerType
 * "Async" set in its config.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersDeploySync;

[Command("Hub.Servers.Deploy.Sync", Exposure.Public)]
public class HubServersDeploySyncFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubServersDeploySyncFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubServersDeploySyncProcessConfig.Value)
    { }
}
