/*
 * Ties the System.Artifacts.GetStates command name, plural Artifacts, to a handler that adds
 * nothing beyond its constructor. The constructor passes the Autofac lifetime scope and the static
 * configuration below to BaseFrontHandlerExecute.
 */
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProcessHandler.Core.Implementations.Front;
using SAL.API.Schema;
using SAL.Infrastructure;
using ProcessHandler.Core.Settings;
using System.Buffers;
using System.Buffers.Text;
using System.IO.Compression;

namespace GenericHandlers.SystemArtifactsGetStates;

#region CONFIGURATION

public static class SystemArtifactsGetStatesProcessConfig
{
    /// <summary>
    /// The shared instance is built once, on first use of the class. It declares three string
    /// properties: Project, Category and Search.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "System.Artifacts.GetStates",
        HandlerType = "Execute",
        ProcessName = "System.Artifacts.GetStates",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "Project", Type = "string" },
            new PropertyConfig { Name = "Category", Type = "string" },
            new PropertyConfig { Name = "Search", Type = "string" }
        }
    };
}
#endregion CONFIGURATION

[SalCommandName("System.Artifacts.GetStates")]
public class SystemArtifactsGetStatesFrontHandlerExecute : BaseFrontHandlerExecute
{
    #region CONSTRUCTORS

    public SystemArtifactsGetStatesFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, SystemArtifactsGetStatesProcessConfig.Value)
    {
    }
    #endregion CONSTRUCTORS
}
