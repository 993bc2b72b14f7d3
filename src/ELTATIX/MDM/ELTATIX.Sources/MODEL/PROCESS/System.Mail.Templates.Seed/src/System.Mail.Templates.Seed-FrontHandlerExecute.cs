/*
 * Exposes System.Mail.Templates.Seed as an API command. The constructor passes the DI scope and
 * the static seeding config to the base execute handler.
 */
#nullable enable

using Autofac;
using SAL.Abstractions;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.SystemMailTemplatesSeed
{
    [Command("System.Mail.Templates.Seed", Exposure.Api)]
    public class SystemMailTemplatesSeedFrontHandlerExecute : BaseFrontHandlerExecute
    {
        public SystemMailTemplatesSeedFrontHandlerExecute(ILifetimeScope scope)
            : base(scope, SystemMailTemplatesSeedProcessConfig.Value)
        {
        }
    }
}
