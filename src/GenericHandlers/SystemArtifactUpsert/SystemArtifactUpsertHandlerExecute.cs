/*
 * Ties the System.Artifact.Upsert command name to a handler with no logic of its own. The handler
 * passes its Autofac lifetime scope and the static configuration below to BaseFrontHandlerExecute.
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

namespace GenericHandlers.SystemArtifactUpsert;

#region CONFIGURATION

public static class SystemArtifactUpsertProcessConfig
{
    /// <summary>
    /// Key and Payload are JObject properties flagged IsRequired, as in the Impact and Validate
    /// commands. This command also adds a third property.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "System.Artifact.Upsert",
        HandlerType = "Execute",
        ProcessName = "System.Artifact.Upsert",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "Key", Type = "JObject", IsRequired = true },
            new PropertyConfig { Name = "Payload", Type = "JObject", IsRequired = true },
            new PropertyConfig { Name = "RebuildDependents", Type = "bool" }
        }
    };
}
#endregion CONFIGURATION

[SalCommandName("System.Artifact.Upsert")]
public class SystemArtifactUpsertFrontHandlerExecute : BaseFrontHandlerExecute
{
    #region CONSTRUCTORS

    /// <summary>
    /// Adds no members beyond this constructor, which passes the static configuration to the base
    /// class.
    /// </summary>
    public SystemArtifactUpsertFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, SystemArtifactUpsertProcessConfig.Value)
    {
    }
    #endregion CONSTRUCTORS
}
