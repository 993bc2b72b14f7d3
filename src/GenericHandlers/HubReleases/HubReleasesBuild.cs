/*
 * Pairs the public Hub.Releases.Build command with its internal result handler, and both receive
 * the injected lifetime scope and HubReleasesBuildProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Implementations.ProcessResult;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using ProcessHandler.Core;
using ProcessHandler.Core.Definitions;

namespace GenericHandlers.HubReleasesBuild
{
    [Command("Hub.Releases.Build", Exposure.@public)]
    public class HubReleasesBuildFrontHandlerSync : BaseFrontHandlerSync
    {
        /// <summary>
        /// All behavior comes from BaseFrontHandlerSync; this constructor only supplies the scope
        /// and configuration.
        /// </summary>
        public HubReleasesBuildFrontHandlerSync(ILifetimeScope scope)
            : base(scope, HubReleasesBuildProcessConfig.Value) { }
    }

    [Command("HubReleasesBuildProcessResult", Exposure.@internal)]
    public class HubReleasesBuildProcessResultHandler : BaseProcessResultHandlerSync<FrontProcessConfig>
    {
        /// <summary>
        /// Must reference the same config as the front handler above.
        /// </summary>
        public HubReleasesBuildProcessResultHandler(ILifetimeScope scope)
            : base(scope, HubReleasesBuildProcessConfig.Value) { }
    }
}
