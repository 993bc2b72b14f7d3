/*
 * Exposes Hub.Layers.Add publicly. The constructor only passes the Autofac scope and the static
 * config to BaseFrontHandlerExecute.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubLayersAdd
{
    [Command("Hub.Layers.Add", Exposure.Public)]
    public class HubLayersAddFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public HubLayersAddFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubLayersAddProcessConfig.Value)
        {
        }
    }
}
