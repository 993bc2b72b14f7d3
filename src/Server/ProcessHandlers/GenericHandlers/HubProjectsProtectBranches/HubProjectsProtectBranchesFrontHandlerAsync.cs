/*
 * Exposes Hub.Projects.ProtectBranches publicly. The constructor only hands the Autofac scope and
 * the shared static config to BaseFrontHandlerAsync.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubProjectsProtectBranches
{
    [Command("Hub.Projects.ProtectBranches", Exposure.Public)]
    public class HubProjectsProtectBranchesFrontHandlerAsync : BaseFrontHandlerAsync
    {
        public HubProjectsProtectBranchesFrontHandlerAsync(ILifetimeScope scope)
            : base(scope, HubProjectsProtectBranchesProcessConfig.Value)
        {
        }
    }
}
