/*
 * Maps the Hub.Servers.Add command onto an Execute-style front handler whose whole setup comes
 * from HubServersAddProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersAdd;

[Command("Hub.Servers.Add", Exposure.Public)]
public class HubServersAddFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersAddFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersAddProcessConfig.Value)
    { }
}
