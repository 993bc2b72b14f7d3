/*
 * Declares the Execute-type System.Contour.GetInfo command and binds it to a handler deriving from
 * BaseFrontHandlerExecute. The command returns the contour's identity and protection as JObjects,
 * its environment values and a JArray of projects.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.SystemContourGetInfo;

public static class SystemContourGetInfoProcessConfig
{
    /// <summary>
    /// No CommandDto is set, so this command declares no input fields.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "System.Contour.GetInfo",
        HandlerType = "Execute",
        ProcessName = "System.Contour.GetInfo",
        SaveManual = true,
        SaveCompleted = true,
        ResultDto =
        [
            new() { Name = "Identity", Type = "JObject" },
            new() { Name = "Protection", Type = "JObject" },
            new() { Name = "Env", Type = "EnvironmentValueEntity[]" },
            new() { Name = "Projects", Type = "JArray" }
        ]
    };
}

[Command("System.Contour.GetInfo", Exposure.FrontExecute)]
public class SystemContourGetInfoFrontHandlerExecute(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerExecute(scope,
        SystemContourGetInfoProcessConfig.Value);
