/*
 * Maps Hub.Servers.GetAll onto an Execute-style front handler that is set up from
 * HubServersGetAllProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersGetAll;

[Command("Hub.Servers.GetAll", Exposure.Public)]
public class HubServersGetAllFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersGetAllFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersGetAllProcessConfig.Value)
    { }
}
