/*
 * Exposes Hub.Adapters.Repositories.Update publicly. The constructor only hands the Autofac scope
 * and the shared static config to BaseFrontHandlerAsync.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubAdaptersRepositoriesUpdate
{
    [Command("Hub.Adapters.Repositories.Update", Exposure.Public)]
    public class HubAdaptersRepositoriesUpdateFrontHandlerAsync : BaseFrontHandlerAsync
    {
        public HubAdaptersRepositoriesUpdateFrontHandlerAsync(ILifetimeScope scope)
            : base(scope, HubAdaptersRepositoriesUpdateProcessConfig.Value)
        {
        }
    }
}
