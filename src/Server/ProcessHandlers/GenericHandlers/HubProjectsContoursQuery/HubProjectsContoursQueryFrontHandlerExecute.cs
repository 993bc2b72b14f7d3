/*
 * Exposes Hub.Projects.Contours.Query publicly. The constructor only hands the Autofac scope and
 * the shared static config to BaseFrontHandlerExecute, adding no logic.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;

namespace GenericHandlers.HubProjectsContoursQuery
{
    [Command("Hub.Projects.Contours.Query", Exposure.Public)]
    public class HubProjectsContoursQueryFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public HubProjectsContoursQueryFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubProjectsContoursQueryProcessConfig.Value)
        {
        }
    }
}
