/*
 * Ties the System.Artifact.Validate command name to a handler whose only member is a constructor.
 * That constructor forwards its Autofac lifetime scope and a fixed configuration to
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

namespace GenericHandlers.SystemArtifactValidate;

#region CONFIGURATION

public static class SystemArtifactValidateProcessConfig
{
    /// <summary>
    /// Created once on first use of the class and shared by all handler instances. Key and Payload
    /// are declared as JObject and both are flagged IsRequired, the same shape as the Impact
    /// command.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "System.Artifact.Validate",
        HandlerType = "Execute",
        ProcessName = "System.Artifact.Validate",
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
/// Same string as Method and ProcessName.
/// </summary>
[SalCommandName("System.Artifact.Validate")]
public class SystemArtifactValidateFrontHandlerExecute : BaseFrontHandlerExecute
{
    #region CONSTRUCTORS

    public SystemArtifactValidateFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, SystemArtifactValidateProcessConfig.Value)
    {
    }
    #endregion CONSTRUCTORS
}
