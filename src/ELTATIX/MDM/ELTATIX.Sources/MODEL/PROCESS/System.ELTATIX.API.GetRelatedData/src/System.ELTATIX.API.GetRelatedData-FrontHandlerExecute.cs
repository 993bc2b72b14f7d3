/*
 * Exposes System.WFM.API.GetRelatedData as an API command. The constructor only hands the DI scope
 * and the static process config to the base class.
 */
#nullable enable

using Autofac;
using SAL.Abstractions;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.SystemWFMAPIGetRelatedData
{
    [Command("System.WFM.API.GetRelatedData", Exposure.Api)]
    public class SystemWFMAPIGetRelatedDataFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public SystemWFMAPIGetRelatedDataFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, SystemWFMAPIGetRelatedDataProcessConfig.Value)
        {
        }
    }
}
