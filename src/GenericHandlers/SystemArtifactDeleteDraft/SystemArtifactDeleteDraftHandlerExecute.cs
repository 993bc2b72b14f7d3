/*
 * Ties the System.Artifact.DeleteDraft command name to a handler that adds nothing beyond its
 * constructor. That constructor forwards the Autofac lifetime scope and the static configuration
 * below to BaseFrontHandlerExecute.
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

namespace GenericHandlers.SystemArtifactDeleteDraft;

#region CONFIGURATION

public static class SystemArtifactDeleteDraftProcessConfig
{
    /// <summary>
    /// Method, ProcessName and the handler's attribute all carry the same string. The command shape
    /// matches the Delete command: one object-typed Key property with IsRequired set.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "System.Artifact.DeleteDraft",
        HandlerType = "Execute",
        ProcessName = "System.Artifact.DeleteDraft",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "Key", Type = "JObject", IsRequired = true }
        }
    };
}
#endregion CONFIGURATION

[SalCommandName("System.Artifact.DeleteDraft")]
public class SystemArtifactDeleteDraftFrontHandlerExecute : BaseFrontHandlerExecute
{
    #region CONSTRUCTORS

    public SystemArtifactDeleteDraftFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, SystemArtifactDeleteDraftProcessConfig.Value)
    {
    }
    #endregion CONSTRUCTORS
}
