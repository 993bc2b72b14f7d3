/*
 * Ties the System.Artifact.Impact command name to a handler whose only member is a constructor.
 * The constructor hands its Autofac lifetime scope and a fixed configuration to
 * BaseFrontHandlerExecute.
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

namespace GenericHandlers.SystemArtifactImpact;

#region CONFIGURATION

public static class SystemArtifactImpactProcessConfig
{
    /// <summary>
    /// Initialized once on first use and shared by every handler instance. It declares two command
    /// properties, Key and Payload, both JObject and both flagged IsRequired.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "System.Artifact.Impact",
        HandlerType = "Execute",
        ProcessName = "System.Artifact.Impact",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "Key", Type = "JObject", IsRequired = true },
            new PropertyConfig { Name = "Payload", Type = "JObject", IsRequired = true }
        }
    };
}
#endregion CONFIGURATION

/// <summary>
/// Same string as Method and ProcessName in the configuration.
/// </summary>
[SalCommandName("System.Artifact.Impact")]
public class SystemArtifactImpactFrontHandlerExecute : BaseFrontHandlerExecute
{
    #region CONSTRUCTORS

    public SystemArtifactImpactFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, SystemArtifactImpactProcessConfig.Value)
    {
    }
    #endregion CONSTRUCTORS
}
