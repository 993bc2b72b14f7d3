/*
 * Exposes System.WFM.Process.GetTree as an API command. The constructor passes the DI scope and
 * the static tree config to the base execute handler.
 */
#nullable enable

using Autofac;
using SAL.Abstractions;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.SystemWFMProcessGetTree
{
    [Command("System.WFM.Process.GetTree", Exposure.Api)]
    public class SystemWFMProcessGetTreeFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public SystemWFMProcessGetTreeFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, SystemWFMProcessGetTreeProcessConfig.Value)
        {
        }
    }
}
