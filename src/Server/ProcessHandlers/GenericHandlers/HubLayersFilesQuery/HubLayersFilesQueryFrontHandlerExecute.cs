/*
 * Exposes Hub.Layers.Files.Query publicly. The constructor only hands the Autofac scope and the
 * shared static config to BaseFrontHandlerExecute.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubLayersFilesQuery
{
    [Command("Hub.Layers.Files.Query", Exposure.Public)]
    public class HubLayersFilesQueryFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public HubLayersFilesQueryFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubLayersFilesQueryProcessConfig.Value)
        {
        }
    }
}
