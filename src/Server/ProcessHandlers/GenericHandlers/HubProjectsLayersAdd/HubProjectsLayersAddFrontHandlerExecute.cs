/*
 * Exposes Hub.Projects.Layers.Add publicly. The constructor only hands the Autofac scope and the
 * shared static config to BaseFrontHandlerExecute.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubProjectsLayersAdd
{
    [Command("Hub.Projects.Layers.Add", Exposure.Public)]
    public class HubProjectsLayersAddFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public HubProjectsLayersAddFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubProjectsLayersAddProcessConfig.Value)
        {
        }
    }
}
