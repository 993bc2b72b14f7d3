/*
 * Declares the server projects query as an Execute handler: a static config and a handler class
 * that forwards it to its base.
 */
using SAL.Abstractions;
using SAL.Schema;
using Autofac;
using ProcessHandler.Core.Settings;
using ProcessHandler.Core.Implementations.Front;

namespace GenericHandlers.HubServersProjectsQuery;

public static class HubServersProjectsQueryProcessConfig
{
    /// <summary>
    /// The result is a single untyped Projects JArray. No ErrorsDto is set, so the config keeps
    /// FrontProcessConfig's default for it.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Servers.Projects.Query",
        HandlerType = "Execute",
        ProcessName = "Hub.Servers.Projects.Query",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "ServerId", Type = "long" }
        },
        ResultDto = new[]
        {
            new PropertyConfig { Name = "Projects", Type = "JArray" }
        },
    };
}

[Command("Hub.Servers.Projects.Query", Exposure.ClientExternalAndClientInternal)]
public class HubServersProjectsQueryFrontHandlerExecute : BaseFrontHandlerExecute
{
    public HubServersProjectsQueryFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, HubServersProjectsQueryProcessConfig.Value) { }
}
