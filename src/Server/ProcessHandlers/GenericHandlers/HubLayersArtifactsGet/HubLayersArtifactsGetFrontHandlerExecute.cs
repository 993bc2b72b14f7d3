/*
 * Exposes Hub.Layers.Artifacts.Get publicly. The constructor only hands the Autofac scope and the
 * shared static config to BaseFrontHandlerExecute.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubLayersArtifactsGet
{
    [Command("Hub.Layers.Artifacts.Get", Exposure.Public)]
    public class HubLayersArtifactsGetFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public HubLayersArtifactsGetFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubLayersArtifactsGetProcessConfig.Value)
        {
        }
    }
}
