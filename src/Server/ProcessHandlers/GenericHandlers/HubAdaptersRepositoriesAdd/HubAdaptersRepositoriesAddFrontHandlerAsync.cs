/*
 * Exposes Hub.Adapters.Repositories.Add publicly. The constructor only hands the Autofac scope and
 * the shared static config to BaseFrontHandlerAsync.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubAdaptersRepositoriesAdd
{
    [Command("Hub.Adapters.Repositories.Add", Exposure.Public)]
    public class HubAdaptersRepositoriesAddFrontHandlerAsync : BaseFrontHandlerAsync
    {
        public HubAdaptersRepositoriesAddFrontHandlerAsync(ILifetimeScope scope)
            : base(scope, HubAdaptersRepositoriesAddProcessConfig.Value)
        {
        }
    }
}
