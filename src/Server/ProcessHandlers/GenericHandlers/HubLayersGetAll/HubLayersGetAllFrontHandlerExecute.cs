/*
 * Exposes Hub.Layers.GetAll publicly. The constructor only passes the Autofac scope and the static
 * config to BaseFrontHandlerExecute.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubLayersGetAll
{
    [Command("Hub.Layers.GetAll", Exposure.Public)]
    public class HubLayersGetAllFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public HubLayersGetAllFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubLayersGetAllProcessConfig.Value)
        {
        }
    }
}
