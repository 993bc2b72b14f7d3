/*
 * Exposes Hub.Layers.Artifacts.Query publicly. The constructor only hands the Autofac scope and
 * the shared static config to BaseFrontHandlerExecute.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubLayersArtifactsQuery
{
    [Command("Hub.Layers.Artifacts.Query", Exposure.Public)]
    public class HubLayersArtifactsQueryFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public HubLayersArtifactsQueryFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubLayersArtifactsQueryProcessConfig.Value)
        {
        }
    }
}
