/*
 * Maps Hub.Servers.Get onto an Execute-style front handler that is set up from
 * HubServersGetProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersGet;

[Command("Hub.Servers.Get", Exposure.Public)]
public class HubServersGetFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersGetFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersGetProcessConfig.Value)
    { }
}
