/*
 * Exposes Hub.Adapters.Images.GetAll publicly. The constructor only hands the Autofac scope and
 * the shared static config to BaseFrontHandlerExecute.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubAdaptersImagesGetAll
{
    [Command("Hub.Adapters.Images.GetAll", Exposure.Public)]
    public class HubAdaptersImagesGetAllFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public HubAdaptersImagesGetAllFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubAdaptersImagesGetAllProcessConfig.Value)
        {
        }
    }
}
