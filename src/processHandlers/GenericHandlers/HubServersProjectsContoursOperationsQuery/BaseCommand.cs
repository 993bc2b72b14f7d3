/*
 * Maps Hub.Servers.Projects.Contours.Operations.Query onto an Execute-style front handler that is
 * set up from HubServersProjectsContoursOperationsQueryProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersProjectsContoursOperationsQuery;

[Command("Hub.Servers.Projects.Contours.Operations.Query", Exposure.Public)]
public class HubServersProjectsContoursOperationsQueryFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersProjectsContoursOperationsQueryFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersProjectsContoursOperationsQueryProcessConfig.Value)
    { }
}
