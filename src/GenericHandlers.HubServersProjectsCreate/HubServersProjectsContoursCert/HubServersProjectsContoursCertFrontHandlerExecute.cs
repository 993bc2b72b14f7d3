/*
 * Binds the command name Hub.Servers.Projects.Contours.Cert to a handler that takes all its
 * behavior from BaseFrontHandlerExecute.
 */
using Autofac;
using GenericHandlers.HubServersProjectsContoursCert;
using ProcessHandler.Core.Implementations.Front;
using SAL.Infrastructure;

namespace GenericHandlers.HubServersProjectsContoursCert
{
    [SalCommandName("Hub.Servers.Projects.Contours.Cert")]

    public class HubServersProjectsContoursCertFrontHandlerExecute : BaseFrontHandlerExecute
    {
        /// <summary>
        /// Supplies only the scope and the Cert process config; the class overrides nothing.
        /// </summary>
        public HubServersProjectsContoursCertFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubServersProjectsContoursCertProcessConfig.Value)
        {
        }
    }
}
