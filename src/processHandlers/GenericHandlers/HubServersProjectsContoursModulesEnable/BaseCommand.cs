/*
 * Maps Hub.Servers.Projects.Contours.Modules.Enable onto a BaseFrontHandlerAsync handler, in line
 * with the HandlerType "Async" in its config.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersProjectsContoursModulesEnable;

[Command("Hub.Servers.Projects.Contours.Modules.Enable", Exposure.Public)]
public class HubServersProjectsContoursModulesEnableFrontHandlerAsync : BaseFrontHandlerAsync
{
    public HubServersProjectsContoursModulesEnableFrontHandlerAsync(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursModulesEnableProcessConfig.Value)
    { }
}
