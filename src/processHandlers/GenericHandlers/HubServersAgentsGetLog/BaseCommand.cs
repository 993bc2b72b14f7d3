/*
 * Maps Hub.Servers.Agents.GetLog onto an Execute-style front handler by passing the scope and
 * HubServersAgentsGetLogProcessConfig.Value to the base constructor.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersAgentsGetLog;

[Command("Hub.Servers.Agents.GetLog", Exposure.Public)]
public class HubServersAgentsGetLogFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersAgentsGetLogFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersAgentsGetLogProcessConfig.Value)
    { }
}
