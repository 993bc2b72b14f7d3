/*
 * Exposes System.WFM.Docker.Containers.Restart as an API command. The constructor passes the DI
 * scope and the static restart config to the base execute handler.
 */
#nullable enable

using Autofac;
using SAL.Abstractions;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.SystemWFMDockerContainersRestart
{
    [Command("System.WFM.Docker.Containers.Restart", Exposure.Api)]
    public class SystemWFMDockerContainersRestartFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public SystemWFMDockerContainersRestartFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, SystemWFMDockerContainersRestartProcessConfig.Value)
        {
        }
    }
}
