/*
 * Exposes Hub.Projects.Repositories.Add publicly. The constructor only hands the Autofac scope and
 * the shared static config to BaseFrontHandlerAsync.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubProjectsRepositoriesAdd
{
    [Command("Hub.Projects.Repositories.Add", Exposure.Public)]
    public class HubProjectsRepositoriesAddFrontHandlerAsync : BaseFrontHandlerAsync
    {
        public HubProjectsRepositoriesAddFrontHandlerAsync(ILifetimeScope scope)
            : base(scope, HubProjectsRepositoriesAddProcessConfig.Value)
        {
        }
    }
}
