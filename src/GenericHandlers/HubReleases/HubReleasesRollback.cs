/*
 * Declares the public command Hub.Releases.Rollback and its internal result handler, both thin
 * subclasses whose behavior lives in the base classes and is set by
 * HubReleasesRollbackProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Implementations.ProcessResult;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using ProcessHandler.Core;
using ProcessHandler.Core.Definitions;

namespace GenericHandlers.HubReleasesRollback
{
    [Command("Hub.Releases.Rollback", Exposure.@public)]
    public class HubReleasesRollbackFrontHandlerSync : BaseFrontHandlerSync
    {
        public HubReleasesRollbackFrontHandlerSync(ILifetimeScope scope)
            : base(scope, HubReleasesRollbackProcessConfig.Value) { }
    }

    /// <summary>
    /// The generic argument FrontProcessConfig fixes the configuration type this base accepts.
    /// </summary>
    [Command("HubReleasesRollbackProcessResult", Exposure.@internal)]
    public class HubReleasesRollbackProcessResultHandler : BaseProcessResultHandlerSync<FrontProcessConfig>
    {
        /// <summary>
        /// Same configuration as the rollback front handler.
        /// </summary>
        public HubReleasesRollbackProcessResultHandler(ILifetimeScope scope)
            : base(scope, HubReleasesRollbackProcessConfig.Value) { }
    }
}
