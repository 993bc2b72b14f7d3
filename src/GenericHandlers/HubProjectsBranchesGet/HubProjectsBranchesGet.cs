/*
 * Declares a public synchronous command and its internal result handler for
 * Hub.Projects.Branches.Get, both built from one configuration.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Implementations.ProcessResult;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using ProcessHandler.Core;
using ProcessHandler.Core.Definitions;

namespace GenericHandlers.HubProjectsBranchesGet
{
    /// <summary>
    /// Public dotted command name, while the internal partner below uses the undotted class stem
    /// plus ProcessResult.
    /// </summary>
    [Command("Hub.Projects.Branches.Get", Exposure.@public)]
    public class HubProjectsBranchesGetFrontHandlerSync : BaseFrontHandlerSync
    {
        public HubProjectsBranchesGetFrontHandlerSync(ILifetimeScope scope)
            : base(scope, HubProjectsBranchesGetProcessConfig.Value) { }
    }

    [Command("HubProjectsBranchesGetProcessResult", Exposure.@internal)]
    public class HubProjectsBranchesGetProcessResultHandler : BaseProcessResultHandlerSync<FrontProcessConfig>
    {
        /// <summary>
        /// Passes the same HubProjectsBranchesGetProcessConfig.Value as the front handler, so the
        /// two stay on one configuration.
        /// </summary>
        public HubProjectsBranchesGetProcessResultHandler(ILifetimeScope scope)
            : base(scope, HubProjectsBranchesGetProcessConfig.Value) { }
    }
}
