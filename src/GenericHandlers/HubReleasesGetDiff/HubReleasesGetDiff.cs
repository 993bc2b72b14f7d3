/*
 * Exposes Hub.Releases.GetDiff publicly and declares the internal HubReleasesGetDiffProcessResult
 * command, both constructed from the injected scope and HubReleasesGetDiffProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Implementations.ProcessResult;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using ProcessHandler.Core;
using ProcessHandler.Core.Definitions;

namespace GenericHandlers.HubReleasesGetDiff
{
    [Command("Hub.Releases.GetDiff", Exposure.@public)]
    public class HubReleasesGetDiffFrontHandlerSync : BaseFrontHandlerSync
    {
        /// <summary>
        /// The container-provided scope and the shared config go straight to the base, and nothing
        /// else is set here.
        /// </summary>
        public HubReleasesGetDiffFrontHandlerSync(ILifetimeScope scope)
            : base(scope, HubReleasesGetDiffProcessConfig.Value) { }
    }

    [Command("HubReleasesGetDiffProcessResult", Exposure.@internal)]
    public class HubReleasesGetDiffProcessResultHandler : BaseProcessResultHandlerSync<FrontProcessConfig>
    {
        /// <summary>
        /// Keep this config in step with the front handler.
        /// </summary>
        public HubReleasesGetDiffProcessResultHandler(ILifetimeScope scope)
            : base(scope, HubReleasesGetDiffProcessConfig.Value) { }
    }
}
