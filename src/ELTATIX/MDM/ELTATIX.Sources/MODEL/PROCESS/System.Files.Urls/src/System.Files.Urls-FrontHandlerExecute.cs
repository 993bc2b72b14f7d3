/*
 * Exposes System.Files.Urls as an API command. The constructor forwards the DI scope and the
 * static URL config to the base handler.
 */
#nullable enable

using Autofac;
using SAL.Abstractions;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.SystemFilesUrls
{
    [Command("System.Files.Urls", Exposure.Api)]
    public class SystemFilesUrlsFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public SystemFilesUrlsFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, SystemFilesUrlsProcessConfig.Value)
        {
        }
    }
}
