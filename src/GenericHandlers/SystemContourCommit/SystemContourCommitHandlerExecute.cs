/*
 * Ties the System.Contour.Commit command name to a handler whose only member is a constructor.
 * That constructor hands its Autofac lifetime scope and a fixed configuration to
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

namespace GenericHandlers.SystemContourCommit;

#region CONFIGURATION

public static class SystemContourCommitProcessConfig
{
    /// <summary>
    /// Built once and shared by every handler instance. Method, ProcessName and the attribute below
    /// all use the same string.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "System.Contour.Commit",
        HandlerType = "Execute",
        ProcessName = "System.Contour.Commit",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto = new[]
        {
            new PropertyConfig { Name = "Keys", Type = "JArray" },
            new PropertyConfig { Name = "Message", Type = "string" }
        }
    };
}
#endregion CONFIGURATION

[SalCommandName("System.Contour.Commit")]
public class SystemContourCommitFrontHandlerExecute : BaseFrontHandlerExecute
{
    #region CONSTRUCTORS

    public SystemContourCommitFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, SystemContourCommitProcessConfig.Value)
    {
    }
    #endregion CONSTRUCTORS
}
