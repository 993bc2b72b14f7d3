/*
 * Ties the System.Contour.Seed command name to a handler whose only member is a constructor. That
 * constructor passes its Autofac lifetime scope and a fixed configuration to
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

namespace GenericHandlers.SystemContourSeed;

#region CONFIGURATION

public static class SystemContourSeedProcessConfig
{
    /// <summary>
    /// Unlike every other configuration here, this one never assigns CommandDto, so no command
    /// properties are declared for it. That property keeps whatever default FrontProcessConfig
    /// gives it.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "System.Contour.Seed",
        HandlerType = "Execute",
        ProcessName = "System.Contour.Seed",
        SaveManual = true,
        SaveCompleted = true
    };
}
#endregion CONFIGURATION

[SalCommandName("System.Contour.Seed")]
public class SystemContourSeedFrontHandlerExecute : BaseFrontHandlerExecute
{
    #region CONSTRUCTORS

    public SystemContourSeedFrontHandlerExecute(ILifetimeScope scope)
        : base(scope, SystemContourSeedProcessConfig.Value)
    {
    }
    #endregion CONSTRUCTORS
}
