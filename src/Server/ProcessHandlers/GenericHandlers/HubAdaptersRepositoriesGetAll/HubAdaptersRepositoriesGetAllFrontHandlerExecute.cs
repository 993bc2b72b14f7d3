/*
 * Exposes Hub.Adapters.Repositories.GetAll publicly. The constructor only hands the Autofac scope
 * and the shared static config to BaseFrontHandlerExecute, with no logic of its own.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubAdaptersRepositoriesGetAll
{
    [Command("Hub.Adapters.Repositories.GetAll", Exposure.Public)]
    public class HubAdaptersRepositoriesGetAllFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public HubAdaptersRepositoriesGetAllFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubAdaptersRepositoriesGetAllProcessConfig.Value)
        {
        }
    }
}
