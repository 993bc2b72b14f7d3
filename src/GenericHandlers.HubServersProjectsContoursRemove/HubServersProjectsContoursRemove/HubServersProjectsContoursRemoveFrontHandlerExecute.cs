/*
 * Binds the command name Hub.Servers.Projects.Contours.Remove to a handler that takes all its
 * behavior from BaseFrontHandlerExecute.
 */
using Autofac;
using GenericHandlers.HubServersProjectsContoursRemove;
using ProcessHandler.Core.Implementations.Front;
using SAL.Infrastructure;

namespace GenericHandlers.HubServersProjectsContoursRemove
{
    [SalCommandName("Hub.Servers.Projects.Contours.Remove")]

    public class HubServersProjectsContoursRemoveFrontHandlerExecute : BaseFrontHandlerExecute
    {
        /// <summary>
        /// Hands the injected Autofac scope and the static process config Value to the base class,
        /// which does the work.
        /// </summary>
        public HubServersProjectsContoursRemoveFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, HubServersProjectsContoursRemoveProcessConfig.Value)
        {
        }
    }
}
