/*
 * Declares only the internal HubServersProjectsContoursRemoveProcessResult handler, with no public
 * front command in this file, and builds it from the Autofac scope and
 * HubServersProjectsContoursRemoveProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Implementations.ProcessResult;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using ProcessHandler.Core;
using ProcessHandler.Core.Definitions;

namespace GenericHandlers.HubServersProjectsContoursRemove
{
    /// <summary>
    /// Internal exposure, named by the class stem plus ProcessResult.
    /// </summary>
    [Command("HubServersProjectsContoursRemoveProcessResult", Exposure.@internal)]
    public class HubServersProjectsContoursRemoveProcessResultHandler : BaseProcessResultHandlerSync<FrontProcessConfig>
    {
        public HubServersProjectsContoursRemoveProcessResultHandler(ILifetimeScope scope)
            : base(scope, HubServersProjectsContoursRemoveProcessConfig.Value) { }
    }
}
