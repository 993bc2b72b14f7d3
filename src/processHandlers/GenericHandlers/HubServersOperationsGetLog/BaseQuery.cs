/*
 * Maps Hub.Servers.Operations.GetLog onto an Execute-style front handler, using the same Command
 * attribute pattern as the BaseCommand files.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersOperationsGetLog;

[Command("Hub.Servers.Operations.GetLog", Exposure.Public)]
public class HubServersOperationsGetLogFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersOperationsGetLogFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersOperationsGetLogProcessConfig.Value)
    { }
}
