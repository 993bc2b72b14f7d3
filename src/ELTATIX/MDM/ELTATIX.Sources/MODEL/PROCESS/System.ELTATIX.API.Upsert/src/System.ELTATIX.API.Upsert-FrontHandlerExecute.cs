/*
 * Exposes System.WFM.API.Upsert as an API command. Its constructor only forwards the DI scope and
 * the static upsert config to the base handler.
 */
#nullable enable

using Autofac;
using SAL.Abstractions;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.SystemWFMAPIUpsert
{
    [Command("System.WFM.API.Upsert", Exposure.Api)]
    public class SystemWFMAPIUpsertFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public SystemWFMAPIUpsertFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, SystemWFMAPIUpsertProcessConfig.Value)
        {
        }
    }
}
