/*
 * Exposes System.Scheduler.Jobs.Seed as an API command. The constructor passes the DI scope and
 * the static seeding config to the base execute handler.
 */
#nullable enable

using Autofac;
using SAL.Abstractions;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.SystemSchedulerJobsSeed
{
    [Command("System.Scheduler.Jobs.Seed", Exposure.Api)]
    public class SystemSchedulerJobsSeedFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public SystemSchedulerJobsSeedFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, SystemSchedulerJobsSeedProcessConfig.Value)
        {
        }
    }
}
