/*
 * Declares the System.CRUD.Models.Action command as a static FrontProcessConfig and binds it to a
 * handler class. That class passes this config and its Autofac lifetime scope to
 * BaseFrontHandlerExecute. No result or error shapes are declared.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.SystemCRUDModelsAction;

public static class SystemCRUDModelsActionProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "System.CRUD.Models.Action",
        HandlerType = "Execute",
        ProcessName = "System.CRUD.Models.Action",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new() { Name = "Model", Type = "string" },
            new() { Name = "Action", Type = "string" },
            new() { Name = "Data", Type = "JObject" },
            new() { Name = "NullHandling", Type = "bool?" }
        ]
    };
}

/// <summary>
/// The attribute name, Method and ProcessName all carry the same string, so keep all three in step
/// when renaming.
/// </summary>
[Command("System.CRUD.Models.Action", Exposure.FrontExecute)]
public class SystemCRUDModelsActionFrontHandlerExecute(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerExecute(scope,
        SystemCRUDModelsActionProcessConfig.Value);
