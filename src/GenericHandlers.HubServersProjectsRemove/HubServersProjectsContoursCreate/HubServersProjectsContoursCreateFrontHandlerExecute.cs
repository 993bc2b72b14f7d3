/*
 * Binds the command name Hub.Servers.Projects.Contours.Create to a handler that takes all its
 * behavior from BaseFrontHandlerExecute.
 */
using Autofac;
using GenericHandlers.HubServersProjectsContoursCreate;
using ProcessHandler.Core.Implementations.Front;
using SAL.Infrastructure;

namespace GenericHandlers.HubServersProjectsContoursCreate
{
    [SalCommandName("Hub.Servers.Projects.Contours.Create")]

    public class HubServersProjectsContoursCreateFrontHandlerExecute : BaseFrontHandlerExecute
    {
        /// <summary>
        /// Hands the injected Autofac scope and the static Create process config Value to the base
        /// class.
        /// </summary>
        public HubServersProjectsContoursCreateFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubServersProjectsContoursCreateProcessConfig.Value)
        {
        }
    }
}
