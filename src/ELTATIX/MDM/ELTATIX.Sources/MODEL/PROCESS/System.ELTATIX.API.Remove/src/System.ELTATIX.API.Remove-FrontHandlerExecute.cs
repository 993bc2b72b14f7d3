/*
 * Exposes System.WFM.API.Remove as an API command. The constructor passes the DI scope and the
 * shared static config to the base handler.
 */
#nullable enable

using Autofac;
using SAL.Abstractions;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.SystemWFMAPIRemove
{
    [Command("System.WFM.API.Remove", Exposure.Api)]
    public class SystemWFMAPIRemoveFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public SystemWFMAPIRemoveFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, SystemWFMAPIRemoveProcessConfig.Value)
        {
        }
    }
}
