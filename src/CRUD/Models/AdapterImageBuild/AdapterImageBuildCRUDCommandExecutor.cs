/*
 * Turns JSON commands for the AdapterImageBuild model into calls on one generic repository and
 * wraps each result in a JObject. ExecuteAsync validates a command and then picks one of six
 * methods by its name; the other public methods follow the same pattern but are reached only by
 * calling them directly. Each method reads an optional ReturnProperties array and takes its
 * arguments from the command, filling defaults for missing flags. It returns the repository result
 * under Model, under List, or under List and Total, or an empty object for deletes.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;

namespace CRUD.Models.AdapterImageBuild;

public class AdapterImageBuildCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
{
    /// <summary>
    /// One repository instance serves every method, with JObject payloads, AdapterImageBuildEntity
    /// rows and long keys.
    /// </summary>
    private readonly ICRUDDapperSimpleRepository<JObject, AdapterImageBuildEntity, long> repository;

    public AdapterImageBuildCRUDCommandExecutor(
        ICRUDDapperSimpleRepository<JObject, AdapterImageBuildEntity, long> repository) : base(AdapterImageBuildConfig.Value)
    {
        this.repository = repository;
    }
    
    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
        // Validation runs before the switch, so it sees every command name, including names the
        // switch then rejects.
        ValidateCommand(commandName, command);
        // Only these six names are routed. "Delete" or "AddList" falls to the default arm and
        // throws, even though a matching method exists below.
        return commandName switch
        {
            "Add" => AddAsync(command),
            "Get" => GetAsync(command),
            "Update" => UpdateAsync(command),
            "QueryFilter" => QueryFilterAsync(command),
            "QueryFilterFirst" => QueryFilterFirstAsync(command),
            "Config" => ConfigAsync(command),
            _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'AdapterImageBuild'")
        };
    }

    public async Task<JObject> AddAsync(JObject command)
    {
        // When the key is absent, returnProperties is null; otherwise each element is read as a
        // string, so ["Id","Status"] becomes {"Id","Status"}.
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // Only the listed fields are copied into the new object, so any other property in the
        // command, Id included, is not passed on. A listed field that is missing is passed as
        // null.
        return JObject.FromObject(new
        {
            Model = await repository.AddAsync(JObject.FromObject(new
            {
                Image = command.Value<string>("Image"),
                Version = command.Value<string>("Version"),
                IssueId = command.Value<long?>("IssueId"),
                Branch = command.Value<string>("Branch"),
                Refs = command.Value<JArray>("Refs"),
                Status = command.Value<string>("Status"),
                Error = command.Value<string>("Error"),
                LogName = command.Value<string>("LogName"),
                ProcessId = command.Value<long?>("ProcessId"),
                AuthId = command.Value<long?>("AuthId"),
                BuiltAt = command.Value<DateTime?>("BuiltAt"),
                CreatedAt = command.Value<DateTime?>("CreatedAt"),
                UpdatedAt = command.Value<DateTime?>("UpdatedAt"),
            }), returnProperties)
        });
    }
    
    public async Task<JObject> AddListAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        return JObject.FromObject(new
        {
            List = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new
            {
            Image = x.Value<string>("Image"),
            Version = x.Value<string>("Version"),
            IssueId = x.Value<long?>("IssueId"),
            Branch = x.Value<string>("Branch"),
            Refs = x.Value<JArray>("Refs"),
            Status = x.Value<string>("Status"),
            Error = x.Value<string>("Error"),
            LogName = x.Value<string>("LogName"),
            ProcessId = x.Value<long?>("ProcessId"),
            AuthId = x.Value<long?>("AuthId"),
            BuiltAt = x.Value<DateTime?>("BuiltAt"),
            CreatedAt = x.Value<DateTime?>("CreatedAt"),
            UpdatedAt = x.Value<DateTime?>("UpdatedAt"),
        })).ToArray(), returnProperties)
        });
    }
    
    
    public async Task<JObject> GetAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // A missing or null WithVersion becomes false.
        return JObject.FromObject(new { Model = await repository.GetAsync(
            command.Value<long>("Id"), 
            command.Value<bool?>("WithVersion") ?? default, 
            returnProperties)
        });
    }
    
    public async Task<JObject> GetAllAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // {"Limit": 10} calls the overload that takes a limit, with 10. No Limit, or a null Limit,
        // calls the overload without one.
        return JObject.FromObject(new { List = command.Value<int?>("Limit") is {  } limit
            ? await repository.GetAllAsync(limit, command.Value<bool?>("WithVersion") ?? false, returnProperties)
            : await repository.GetAllAsync(command.Value<bool?>("WithVersion") ?? false, returnProperties)
        });
    }
    
    public async Task<JObject> GetListAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        return JObject.FromObject(new { List = await repository.GetListAsync(
            command["Ids"].Select(x => x.Value<long>()).ToArray(), 
            command.Value<bool?>("WithVersion") ?? default, 
            returnProperties)
        });
    }

    public async Task<JObject> UpdateAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // The record Id is read from inside Model, not from the top level of the command, and the
        // whole Model, Id included, is passed as the new values.
        var model = (JObject)command["Model"];
        // Increment and ExpectedVersion stay null when absent, and WithVersion defaults to false.
        var options = new UpdateOptions()
        {
            Increment = (JObject)command["Increment"],
            Filter = FilterNode.From(command["Filter"]),
            ExpectedVersion = command.Value<long?>("ExpectedVersion"),
            WithVersion = command.Value<bool?>("WithVersion") ?? false
        };
        return JObject.FromObject(new { Model = await repository.UpdateAsync(model.Value<long>("Id"), model, options, returnProperties) });
    }
    
    public async Task<JObject> UpdateListAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        var models = command["Models"].Cast<JObject>().ToArray();
        // Ids are taken from the models in order, so ids[i] belongs to models[i].
        var ids = models.Select(x => x.Value<long>("Id")).ToArray();
        // ExpectedVersions lines up with Models by position, and JSON nulls are kept: [3, null]
        // yields {3, null}. When the key is absent, the whole array is null.
        var expectedVersions = command["ExpectedVersions"]?.Select(x => x.Type != JTokenType.Null ? x.Value<long>() : (long?)null).ToArray() ?? null;
        return JObject.FromObject(new { List = await repository.UpdateListAsync(
            ids, 
            models, 
            expectedVersions, 
            command.Value<bool?>("WithVersion") ?? default, 
            returnProperties) 
        });
    }
    
    public async Task<JObject> DeleteAsync(JObject command)
    {
        // Deletes return an empty object, not the removed record.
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
        // The command's content is not read.
        await repository.DeleteAllAsync();
        return new JObject();
    }
    
    public async Task<JObject> QueryFilterAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // A command that gives only a Filter is sent with Limit 100, Offset 0 and a null OrderBy.
        var result = await repository.QueryFilterAsync(
            FilterNode.From(command["Filter"]),
            command["OrderBy"]?.ToObject<OrderBy>(),
            command.Value<int?>("Limit") ?? 100,
            command.Value<int?>("Offset") ?? 0,
            command.Value<bool?>("WithVersion") ?? false, 
            returnProperties);
        // Unpacks the repository's tuple into the List and Total fields.
        return JObject.FromObject(new { List = result.items, Total = result.total });
    }
        
    public async Task<JObject> QueryFilterFirstAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        return JObject.FromObject(new { Model = await repository.QueryFilterFirstAsync(
            FilterNode.From(command["Filter"]), 
            command["OrderBy"]?.ToObject<OrderBy>(),
            command.Value<bool?>("Default") ?? default,
            command.Value<bool?>("WithVersion") ?? default, 
            returnProperties)
        });
    }

    public async Task<JObject> QueryFilterSingleAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // Takes the same inputs as QueryFilterFirstAsync, without OrderBy.
        return JObject.FromObject(new { Model = await repository.QueryFilterSingleAsync(
            FilterNode.From(command["Filter"]),
            command.Value<bool?>("Default") ?? default,
            command.Value<bool?>("WithVersion") ?? default,
            returnProperties)
        });
    }

    public async Task<JObject> ConfigAsync(JObject command)
    {
        // Serializes the same config value that the constructor passes to the base class. The
        // command is ignored.
        return JObject.FromObject(AdapterImageBuildConfig.Value);
    }
}
