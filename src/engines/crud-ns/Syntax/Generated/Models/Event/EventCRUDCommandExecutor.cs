/*
 * Runs each CRUD action of the Event model against a typed repository. ExecuteAsync first
 * validates the raw JSON command through the inherited ValidateCommand, then dispatches on the
 * action name to one method per action. Each method pulls its arguments out of the JObject,
 * defaulting optional flags, calls the matching repository method, and serializes the outcome
 * through an Event result DTO. Delete actions answer with an empty object, and Config returns the
 * serialized model config.
 */
namespace CRUD.Models.Event;

using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using SAL.Schema.Filters;

/// <summary>
/// CRUD-исполнитель команд модели 'Event'
/// Содержит методы для выполнения всех действий, определённых в Handlers модели:
/// Add, AddList, Delete, DeleteAll, DeleteList, Get, GetAll, GetList, QueryFilter, QueryFilterFirst, QueryFilterSingle, Update, UpdateList, Config
/// </summary>
public class EventCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
{
    /// <summary>
    /// Holds JObject payloads for EventEntity records keyed by long ids. Every action except Config
    /// goes through it.
    /// </summary>
    private readonly ICRUDSimpleRepository<JObject, EventEntity, long> repository;

    public EventCRUDCommandExecutor(ICRUDSimpleRepository<JObject, EventEntity, long> repository)
        : base(EventConfig.Value)
    {
        this.repository = repository;
    }

    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
        // Validation runs before dispatch for every action name, including Config and names the
        // switch then rejects.
        ValidateCommand(commandName, command);

        // Names must match exactly, with case counting. Because this method is not async, the
        // default-case exception and any validation exception reach the caller directly rather
        // than through the returned task.
        return commandName switch
        {
            "Add" => AddAsync(command),
            "AddList" => AddListAsync(command),
            "Delete" => DeleteAsync(command),
            "DeleteAll" => DeleteAllAsync(command),
            "DeleteList" => DeleteListAsync(command),
            "Get" => GetAsync(command),
            "GetAll" => GetAllAsync(command),
            "GetList" => GetListAsync(command),
            "QueryFilter" => QueryFilterAsync(command),
            "QueryFilterFirst" => QueryFilterFirstAsync(command),
            "QueryFilterSingle" => QueryFilterSingleAsync(command),
            "Update" => UpdateAsync(command),
            "UpdateList" => UpdateListAsync(command),
            "Config" => ConfigAsync(command),
            _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'Event'")
        };
    }

    public async Task<JObject> AddAsync(JObject command)
    {
        
        // ReturnProperties is optional: when the key is absent, the null-conditional chain leaves
        // returnProperties null. Otherwise an array such as ["Name","Layer"] becomes a string
        // array in the same order.
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Only Name, Description, Properties, Exposure and Layer are copied into EventAddDTO, so
        // any other field in the command does not reach the repository.
        var result = await repository.AddAsync(JObject.FromObject(new EventAddDTO(command.Value<string>("Name"), command.Value<string>("Description"), command.Value<JArray>("Properties"), command.Value<string>("Exposure"), command.Value<string>("Layer"))), returnProperties);
        return JObject.FromObject(new EventItemResultDTO(result));
    }

    public async Task<JObject> AddListAsync(JObject command)
    {
        
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Each element of Models is mapped the same way as a single Add. Models must be present,
        // because unlike ReturnProperties it has no null check.
        var result = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new EventAddDTO(x.Value<string>("Name"), x.Value<string>("Description"), x.Value<JArray>("Properties"), x.Value<string>("Exposure"), x.Value<string>("Layer")))).ToArray(), returnProperties);
        return JObject.FromObject(new EventListResultDTO(result));
    }

    public async Task<JObject> GetAsync(JObject command)
    {
        
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Id is read from the command's top level. WithVersion falls back to false when it is
        // absent or null, the same default the other read actions use.
        var result = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, returnProperties);
        return JObject.FromObject(new EventItemResultDTO(result));
    }

    public async Task<JObject> GetAllAsync(JObject command)
    {
        
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        var withVersion = command.Value<bool?>("WithVersion") ?? false;

        // A present Limit selects the bounded overload; for example, Limit 20 calls
        // GetAllAsync(20, ...). Without a Limit, the overload with no count is used.
        var result = command.Value<int?>("Limit") != null
            ? await repository.GetAllAsync(command.Value<int?>("Limit").Value, withVersion, returnProperties)
            : await repository.GetAllAsync(withVersion, returnProperties);

        return JObject.FromObject(new EventListResultDTO(result));
    }

    public async Task<JObject> GetListAsync(JObject command)
    {
        
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        var result = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") ?? false, returnProperties);
        return JObject.FromObject(new EventListResultDTO(result));
    }

    public async Task<JObject> UpdateAsync(JObject command)
    {
        
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // The record id comes from inside Model, not from the command's top level, and the same
        // Model object is passed along with it.
        var model = (JObject)command["Model"];
        // Increment, Filter and ExpectedVersion are taken from the command as found, each possibly
        // absent. Only WithVersion gets a default.
        var options = new CRUD.Core.Definitions.UpdateOptions
        {
            Increment = (JObject)command["Increment"],
            Filter = SAL.Schema.Filters.FilterNode.From(command["Filter"]),
            ExpectedVersion = command.Value<long?>("ExpectedVersion"),
            WithVersion = command.Value<bool?>("WithVersion") ?? false
        };
        var result = await repository.UpdateAsync(model.Value<long>("Id"), model, options, returnProperties);
        return JObject.FromObject(new EventItemResultDTO(result));
    }

    public async Task<JObject> UpdateListAsync(JObject command)
    {
        
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Ids are taken from each model in order, so ids[i] belongs to models[i].
        var models = command["Models"].Cast<JObject>().ToArray();
        var ids = models.Select(x => x.Value<long>("Id")).ToArray();
        // ExpectedVersions is optional. JSON null entries become null slots instead of being
        // dropped, so [3, null] gives {3, null} and positions stay aligned with Models.
        var expectedVersions = command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? null : (long?)x.Value<long>()).ToArray();
        var result = await repository.UpdateListAsync(ids, models, expectedVersions, command.Value<bool?>("WithVersion") ?? false, returnProperties);
        return JObject.FromObject(new EventListResultDTO(result));
    }

    public async Task<JObject> DeleteAsync(JObject command)
    {
        // The repository returns nothing here, so a successful delete answers with an empty
        // object.
        await repository.DeleteAsync(command.Value<long>("Id"));
        return new JObject();
    }

    public async Task<JObject> DeleteListAsync(JObject command)
    {
        await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray());
        return new JObject();
    }

    public async Task<JObject> DeleteAllAsync(JObject command)
    {
        // The command is validated, but none of its fields are read for this action.
        await repository.DeleteAllAsync();
        return new JObject();
    }

    public async Task<JObject> QueryFilterAsync(JObject command)
    {
        
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Limit defaults to 100 and Offset to 0, so a bare filter asks for limit 100 at offset 0.
        // OrderBy is deserialized only when given. The tuple's two items go into
        // EventResultWithMetaDTO.
        var result = await repository.QueryFilterAsync(SAL.Schema.Filters.FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, command.Value<bool?>("WithVersion") ?? false, returnProperties);
        return JObject.FromObject(new EventResultWithMetaDTO(result.Item1, result.Item2));
    }

    public async Task<JObject> QueryFilterFirstAsync(JObject command)
    {
        
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // The Default flag, false unless given, is passed to the repository together with the
        // optional OrderBy.
        var result = await repository.QueryFilterFirstAsync(SAL.Schema.Filters.FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, returnProperties);
        return JObject.FromObject(new EventItemResultDTO(result));
    }

    public async Task<JObject> QueryFilterSingleAsync(JObject command)
    {
        
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Takes the same arguments as QueryFilterFirst except OrderBy, which this repository call
        // does not accept.
        var result = await repository.QueryFilterSingleAsync(SAL.Schema.Filters.FilterNode.From(command["Filter"]), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, returnProperties);
        return JObject.FromObject(new EventItemResultDTO(result));
    }

    public async Task<JObject> ConfigAsync(JObject command)
    {
        // The command is not read; the response is the model config itself, serialized on each
        // call.
        return JObject.FromObject(EventConfig.Value);
    }
}
