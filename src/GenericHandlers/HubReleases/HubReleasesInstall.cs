/*
 * Binds Hub.Releases.Install to a synchronous front handler and a result handler, each handed the
 * Autofac scope and HubReleasesInstallProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Implementations.ProcessResult;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using ProcessHandler.Core;
using ProcessHandler.Core.Definitions;

namespace GenericHandlers.HubReleasesInstall
{
    [Command("Hub.Releases.Install", Exposure.@public)]
    public class HubReleasesInstallFrontHandlerSync : BaseFrontHandlerSync
    {
        public HubReleasesInstallFrontHandlerSync(ILifetimeScope scope)
            : base(scope, HubReleasesInstallProcessConfig.Value) { }
    }

    /// <summary>
    /// Internal exposure, named by the class stem plus ProcessResult rather than in dotted form.
    /// </summary>
    [Command("HubReleasesInstallProcessResult", Exposure.@internal)]
    public class HubReleasesInstallProcessResultHandler : BaseProcessResultHandlerSync<FrontProcessConfig>
    {
        /// <summary>
        /// Shares the front handler's configuration source.
        /// </summary>
        public HubReleasesInstallProcessResultHandler(ILifetimeScope scope)
            : base(scope, HubReleasesInstallProcessConfig.Value) { }
    }
}
