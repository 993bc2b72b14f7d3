/*
 * Exposes System.WFM.EventSubscription.Upsert as an API command. The constructor forwards the DI
 * scope and the static subscription config to the base handler.
 */
#nullable enable

using Autofac;
using SAL.Abstractions;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.SystemWFMEventSubscriptionUpsert
{
    [Command("System.WFM.EventSubscription.Upsert", Exposure.Api)]
    public class SystemWFMEventSubscriptionUpsertFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public SystemWFMEventSubscriptionUpsertFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, SystemWFMEventSubscriptionUpsertProcessConfig.Value)
        {
        }
    }
}
