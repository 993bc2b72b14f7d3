/*
 * Pairs the public Hub.Servers.Projects.Contours.Create command with its internal result handler,
 * and each is constructed from the Autofac scope and
 * HubServersProjectsContoursCreateProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Implementations.ProcessResult;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using ProcessHandler.Core;
using ProcessHandler.Core.Definitions;

namespace GenericHandlers.HubServersProjectsContoursCreate
{
    /// <summary>
    /// Public exposure under a dotted name, while the result command below is internal and named by
    /// the class stem plus ProcessResult.
    /// </summary>
    [Command("Hub.Servers.Projects.Contours.Create", Exposure.@public)]
    public class HubServersProjectsContoursCreateFrontHandlerSync : BaseFrontHandlerSync
    {
        public HubServersProjectsContoursCreateFrontHandlerSync(ILifetimeScope scope)
            : base(scope, HubServersProjectsContoursCreateProcessConfig.Value) { }
    }

    [Command("HubServersProjectsContoursCreateProcessResult", Exposure.@internal)]
    public class HubServersProjectsContoursCreateProcessResultHandler : BaseProcessResultHandlerSync<FrontProcessConfig>
    {
        /// <summary>
        /// Same configuration as the create front handler.
        /// </summary>
        public HubServersProjectsContoursCreateProcessResultHandler(ILifetimeScope scope)
            : base(scope, HubServersProjectsContoursCreateProcessConfig.Value) { }
    }
}
