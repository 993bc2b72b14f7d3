/*
 * Maps Hub.Servers.Projects.Contours.Query onto an Execute-style front handler that is set up from
 * HubServersProjectsContoursQueryProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersProjectsContoursQuery;

[Command("Hub.Servers.Projects.Contours.Query", Exposure.Public)]
public class HubServersProjectsContoursQueryFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersProjectsContoursQueryFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursQueryProcessConfig.Value)
    { }
}
