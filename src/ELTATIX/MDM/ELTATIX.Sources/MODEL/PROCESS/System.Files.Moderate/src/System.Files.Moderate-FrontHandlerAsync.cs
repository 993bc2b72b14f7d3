/*
 * Exposes System.Files.Moderate as an API command on the async base handler, passing it the DI
 * scope and the static moderation config.
 */
#nullable enable

using Autofac;
using SAL.Abstractions;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.SystemFilesModerate
{
    [Command("System.Files.Moderate", Exposure.Api)]
    public class SystemFilesModerateFrontHandlerAsync : BaseFrontHandlerAsync
    {
        public SystemFilesModerateFrontHandlerAsync(ILifetimeScope scope)
            : base(scope, SystemFilesModerateProcessConfig.Value)
        {
        }
    }
}
