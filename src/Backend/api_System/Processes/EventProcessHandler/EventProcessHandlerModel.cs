/*
 * Declares the generic CRUD configuration and the entity for event process handler records.
 * EventProcessHandlerConfig.Value gives the CRUD layer the table, key, property list and handlers,
 * and its Properties must match EventProcessHandlerEntity. Layer, Event and ProcessName are
 * required strings, Filter is an optional JObject, and the two bool flags are required.
 */
using System.ComponentModel.DataAnnotations;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using CRUD.Core.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using Npgsql;
using SAL.Schema;

namespace CRUD.Models.EventProcessHandler;

/// <summary>
/// Type Simple and a Handlers list with AddList, all three Delete handlers and UpdateList expose
/// the full set of single and list operations for this model. The entity defaults SaveCompleted and
/// SaveManual to false, so an instance built without them carries false into any Add.
/// </summary>
public static class EventProcessHandlerConfig
{
    /// <summary>
    /// Config
    /// </summary>
    public static readonly ModelConfig Value = new()
    {
        Name = "EventProcessHandler",
        Table = "generic.event_process_handlers",
        ServiceType = "EventProcessHandlers",
        KeyName = "Id",
        KeyType = "long",
        Type = "Simple",
        Properties = new[]
        {
            new PropertyConfig { Name = "Layer", Type = "string", IsRequired = true },
            new PropertyConfig { Name = "Event", Type = "string", IsRequired = true },
            new PropertyConfig { Name = "ProcessName", Type = "string", IsRequired = true },
            new PropertyConfig { Name = "Filter", Type = "JObject" },
            new PropertyConfig { Name = "SaveCompleted", Type = "bool", IsRequired = true },
            new PropertyConfig { Name = "SaveManual", Type = "bool", IsRequired = true },
        },
        Handlers = new[] { "Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config" }
    };
}

/// <summary>
/// EventProcessHandlerEntity
/// </summary>
public class EventProcessHandlerEntity : IEntity<long>
{
    /// <summary>
    /// 
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// 
    /// </summary>
    [Required]
    public string Layer { get; set; }

    /// <summary>
    /// 
    /// </summary>
    [Required]
    public string Event { get; set; }

    /// <summary>
    /// 
    /// </summary>
    [Required]
    public string ProcessName { get; set; }

    /// <summary>
    /// 
    /// </summary>
    public JObject Filter { get; set; }

    /// <summary>
    /// 
    /// </summary>
    [Required]
    public bool SaveCompleted { get; set; } = false;

    /// <summary>
    /// 
    /// </summary>
    [Required]
    public bool SaveManual { get; set; } = false;
}
