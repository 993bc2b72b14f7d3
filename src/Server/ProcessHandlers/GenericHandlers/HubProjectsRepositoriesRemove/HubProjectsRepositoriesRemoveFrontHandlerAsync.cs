/*
 * Exposes Hub.Projects.Repositories.Remove publicly. The constructor only hands the Autofac scope
 * and the shared static config to BaseFrontHandlerAsync.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubProjectsRepositoriesRemove
{
    [Command("Hub.Projects.Repositories.Remove", Exposure.Public)]
    public class HubProjectsRepositoriesRemoveFrontHandlerAsync : BaseFrontHandlerAsync
    {
        public HubProjectsRepositoriesRemoveFrontHandlerAsync(ILifetimeScope scope)
            : base(scope, HubProjectsRepositoriesRemoveProcessConfig.Value)
        {
        }
    }
}
