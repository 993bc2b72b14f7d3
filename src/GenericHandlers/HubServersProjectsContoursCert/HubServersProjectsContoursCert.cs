/*
 * Declares the public Hub.Servers.Projects.Contours.Cert command and its internal result handler,
 * both thin wrappers over the synchronous base classes and configured by
 * HubServersProjectsContoursCertProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Implementations.ProcessResult;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using ProcessHandler.Core;
using ProcessHandler.Core.Definitions;

namespace GenericHandlers.HubServersProjectsContoursCert
{
    /// <summary>
    /// Dotted public name, while the internal result command below uses the undotted stem.
    /// </summary>
    [Command("Hub.Servers.Projects.Contours.Cert", Exposure.@public)]
    public class HubServersProjectsContoursCertFrontHandlerSync : BaseFrontHandlerSync
    {
        public HubServersProjectsContoursCertFrontHandlerSync(ILifetimeScope scope)
            : base(scope, HubServersProjectsContoursCertProcessConfig.Value) { }
    }

    [Command("HubServersProjectsContoursCertProcessResult", Exposure.@internal)]
    public class HubServersProjectsContoursCertProcessResultHandler : BaseProcessResultHandlerSync<FrontProcessConfig>
    {
        /// <summary>
        /// Uses the same config source as the front handler, so both sides of the command share one
        /// setup.
        /// </summary>
        public HubServersProjectsContoursCertProcessResultHandler(ILifetimeScope scope)
            : base(scope, HubServersProjectsContoursCertProcessConfig.Value) { }
    }
}
