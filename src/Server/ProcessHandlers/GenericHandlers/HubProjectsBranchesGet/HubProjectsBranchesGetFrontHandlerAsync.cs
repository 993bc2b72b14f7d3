/*
 * Exposes Hub.Projects.Branches.Get publicly. The constructor only hands the Autofac scope and the
 * shared static config to BaseFrontHandlerAsync.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubProjectsBranchesGet
{
    [Command("Hub.Projects.Branches.Get", Exposure.Public)]
    public class HubProjectsBranchesGetFrontHandlerAsync : BaseFrontHandlerAsync
    {
        public HubProjectsBranchesGetFrontHandlerAsync(ILifetimeScope scope)
            : base(scope, HubProjectsBranchesGetProcessConfig.Value)
        {
        }
    }
}
