/*
 * Declares the System.CRUD.Models.QueryPage command, a paged, searchable, sortable and filterable
 * read over a named model. It binds that config to a handler class, which passes it and the
 * Autofac scope to BaseFrontHandlerExecute.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.SystemCRUDModelsQueryPage;

public static class SystemCRUDModelsQueryPageProcessConfig
{
    /// <summary>
    /// Limit and Offset are typed int?, so either may be left out. Filter is typed by name as
    /// FilterNode rather than as a raw JSON value.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "System.CRUD.Models.QueryPage",
        HandlerType = "Execute",
        ProcessName = "System.CRUD.Models.QueryPage",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new() { Name = "Model", Type = "string" },
            new() { Name = "Limit", Type = "int?" },
            new() { Name = "Offset", Type = "int?" },
            new() { Name = "Search", Type = "string" },
            new() { Name = "SortCol", Type = "string" },
            new() { Name = "SortDir", Type = "string" },
            new() { Name = "Filter", Type = "FilterNode" }
        ]
    };
}

[Command("System.CRUD.Models.QueryPage", Exposure.FrontExecute)]
public class SystemCRUDModelsQueryPageFrontHandlerExecute(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerExecute(scope,
        SystemCRUDModelsQueryPageProcessConfig.Value);
