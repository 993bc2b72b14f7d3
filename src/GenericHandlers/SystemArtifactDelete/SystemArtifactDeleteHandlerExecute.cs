/*
 * Ties the System.Artifact.Delete command name to a handler class with no logic of its own. Its
 * only member is a constructor that passes the Autofac lifetime scope and a fixed process
 * configuration to BaseFrontHandlerExecute.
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

namespace GenericHandlers.SystemArtifactDelete;

#region CONFIGURATION

public static class SystemArtifactDeleteProcessConfig
{
    /// <summary>
    /// Built once, when the class is first used, and the same instance goes to every handler. It
    /// declares a single command property: Key, typed JObject and flagged IsRequired.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "System.Artifact.Delete",
        HandlerType = "Execute",
        ProcessName = "System.Artifact.Delete",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "Key", Type = "JObject", IsRequired = true }
        }
    };
}
#endregion CONFIGURATION

/// <summary>
/// This string is the same as Method and ProcessName in the configuration above.
/// </summary>
[SalCommandName("System.Artifact.Delete")]
public class SystemArtifactDeleteFrontHandlerExecute : BaseFrontHandlerExecute
{
    #region CONSTRUCTORS

    public SystemArtifactDeleteFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, SystemArtifactDeleteProcessConfig.Value)
    {
    }
    #endregion CONSTRUCTORS
}
