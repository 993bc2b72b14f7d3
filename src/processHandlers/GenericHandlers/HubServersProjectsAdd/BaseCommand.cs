/*
 * Maps Hub.Servers.Projects.Add onto an Execute-style front handler that is set up from
 * HubServersProjectsAddProcessConfig.Value.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubServersProjectsAdd;

[Command("Hub.Servers.Projects.Add", Exposure.Public)]
public class HubServersProjectsAddFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersProjectsAddFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersProjectsAddProcessConfig.Value)
    { }
}
