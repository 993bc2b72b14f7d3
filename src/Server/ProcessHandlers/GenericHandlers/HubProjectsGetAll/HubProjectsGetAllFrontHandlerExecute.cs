/*
 * Exposes Hub.Projects.GetAll publicly. The constructor only hands the Autofac scope and the
 * static config to BaseFrontHandlerExecute.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubProjectsGetAll
{
    [Command("Hub.Projects.GetAll", Exposure.Public)]
    public class HubProjectsGetAllFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public HubProjectsGetAllFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubProjectsGetAllProcessConfig.Value)
        {
        }
    }
}
