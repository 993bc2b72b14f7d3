/*
 * Ties the System.Contour.LoadBranch command name to a handler with no logic of its own. Its
 * constructor forwards the Autofac lifetime scope and the static configuration below to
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

namespace GenericHandlers.SystemContourLoadBranch;

#region CONFIGURATION

public static class SystemContourLoadBranchProcessConfig
{
    /// <summary>
    /// Initialized once, on first use of the class, and the same instance goes to every handler.
    /// Method and ProcessName match the attribute string.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "System.Contour.LoadBranch",
        HandlerType = "Execute",
        ProcessName = "System.Contour.LoadBranch",
        SaveManual = true,
        SaveCompleted = true,
    CommandDto = new[]
    {
        new PropertyConfig { Name = "Branch", Type = "string" },
        new PropertyConfig { Name = "Force", Type = "bool" }
    }
    };
}
#endregion CONFIGURATION

[SalCommandName("System.Contour.LoadBranch")]
public class SystemContourLoadBranchFrontHandlerExecute : BaseFrontHandlerExecute
{
    #region CONSTRUCTORS

    public SystemContourLoadBranchFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, SystemContourLoadBranchProcessConfig.Value)
    {
    }
    #endregion CONSTRUCTORS
}
