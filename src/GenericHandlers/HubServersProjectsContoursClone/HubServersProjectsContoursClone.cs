/*
 * Registers Hub.Servers.Projects.Contours.Clone publicly plus an internal result command, and both
 * handlers receive the injected lifetime scope and
 * HubServersProjectsContoursCloneProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Implementations.ProcessResult;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using ProcessHandler.Core;
using ProcessHandler.Core.Definitions;

namespace GenericHandlers.HubServersProjectsContoursClone
{
    [Command("Hub.Servers.Projects.Contours.Clone", Exposure.@public)]
    public class HubServersProjectsContoursCloneFrontHandlerSync : BaseFrontHandlerSync
    {
        /// <summary>
        /// Only forwards scope and configuration; request handling is inherited from
        /// BaseFrontHandlerSync.
        /// </summary>
        public HubServersProjectsContoursCloneFrontHandlerSync(ILifetimeScope scope)
            : base(scope, HubServersProjectsContoursCloneProcessConfig.Value) { }
    }

    [Command("HubServersProjectsContoursCloneProcessResult", Exposure.@internal)]
    public class HubServersProjectsContoursCloneProcessResultHandler : BaseProcessResultHandlerSync<FrontProcessConfig>
    {
        /// <summary>
        /// The result side mirrors the front handler's config, so changing one without the other
        /// gives the two handlers different setups.
        /// </summary>
        public HubServersProjectsContoursCloneProcessResultHandler(ILifetimeScope scope)
            : base(scope, HubServersProjectsContoursCloneProcessConfig.Value) { }
    }
}
