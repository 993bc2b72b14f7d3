/*
 * Exposes Hub.Adapters.Images.Update publicly. The constructor only hands the Autofac scope and
 * the shared static config to BaseFrontHandlerAsync.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubAdaptersImagesUpdate
{
    [Command("Hub.Adapters.Images.Update", Exposure.Public)]
    public class HubAdaptersImagesUpdateFrontHandlerAsync : BaseFrontHandlerAsync
    {
        public HubAdaptersImagesUpdateFrontHandlerAsync(ILifetimeScope scope)
            : base(scope, HubAdaptersImagesUpdateProcessConfig.Value)
        {
        }
    }
}
