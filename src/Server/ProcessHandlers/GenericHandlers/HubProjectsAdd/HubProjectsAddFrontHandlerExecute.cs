/*
 * Exposes Hub.Projects.Add publicly. The constructor only passes the Autofac scope and the static
 * config to BaseFrontHandlerExecute.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubProjectsAdd
{
    [Command("Hub.Projects.Add", Exposure.Public)]
    public class HubProjectsAddFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public HubProjectsAddFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubProjectsAddProcessConfig.Value)
        {
        }
    }
}
