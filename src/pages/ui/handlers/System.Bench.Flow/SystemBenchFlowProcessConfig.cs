/*
 * Declares the Execute-type System.Bench.Flow command, which takes a required Tag and Seq and an
 * optional Payload. It binds that config to a handler deriving from BaseFrontHandlerExecute, and
 * declares no result or errors.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.SystemBenchFlow;

public static class SystemBenchFlowProcessConfig
{
    /// <summary>
    /// Tag and Seq are among the few fields across these configs flagged IsRequired.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "System.Bench.Flow",
        HandlerType = "Execute",
        ProcessName = "System.Bench.Flow",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new() { Name = "Tag", Type = "string", IsRequired = true },
            new() { Name = "Seq", Type = "long", IsRequired = true },
            new() { Name = "Payload", Type = "string" }
        ]
    };
}

[Command("System.Bench.Flow", Exposure.FrontExecute)]
public class SystemBenchFlowFrontHandlerExecute(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerExecute(scope,
        SystemBenchFlowProcessConfig.Value);
