/*
 * Exposes System.Files.Delete as an API command on the async base handler, passing it the DI scope
 * and the shared delete config.
 */
#nullable enable

using Autofac;
using SAL.Abstractions;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.SystemFilesDelete
{
    [Command("System.Files.Delete", Exposure.Api)]
    public class SystemFilesDeleteFrontHandlerAsync : BaseFrontHandlerAsync
    {
        public SystemFilesDeleteFrontHandlerAsync(ILifetimeScope scope)
            : base(scope, SystemFilesDeleteProcessConfig.Value)
        {
        }
    }
}
