/*
 * Turns a named CRUD command, carried as a JSON object, into a call on the AdapterImage repository
 * and wraps the answer back into JSON. ExecuteAsync validates the command, then switches on its
 * name to one method per operation. Each method pulls its arguments out of the JSON and fills
 * optional flags such as WithVersion with defaults. It returns one row under Model, several under
 * Models, and an empty object for deletes. The Config command is answered from AdapterImageConfig
 * without touching the repository.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;

using Newtonsoft.Json.Linq;

using SAL.Abstractions;
using SAL.Schema.Filters;

namespace CRUD.Models.AdapterImage;

public class AdapterImageCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
{
    /// <summary>
    /// Injected once and used by every operation; the executor holds no other state.
    /// </summary>
    private readonly ICRUDDapperSimpleRepository<JObject, AdapterImageEntity, long> repository;

    public AdapterImageCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, AdapterImageEntity, long> repository) : base(AdapterImageConfig.Value)
    {
        this.repository = repository;
    }

    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
        // Validation from the base class, built on AdapterImageConfig.Value, runs before dispatch,
        // so it sees every command, including ones whose name matches no case below.
        ValidateCommand(commandName, command);

        // Names are matched exactly and case-sensitively; an unmatched name raises
        // SALCommandException with code HandlerNotConfigured.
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

            _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'AdapterImage'")
        };
    }

    public async Task<JObject> AddAsync(JObject command)
    {
        // Only the ten listed fields are copied, so Id and any extra keys in the command are
        // dropped, and a missing field reads as null. ReturnProperties is optional and passed as
        // null when absent.
        var result = await repository.AddAsync(JObject.FromObject(new { Name = command.Value<string>("Name"), Project = command.Value<string>("Project"), Kind = command.Value<string>("Kind"), VersionLine = command.Value<string>("VersionLine"), CurrentVersion = command.Value<string>("CurrentVersion"), Repositories = command.Value<JArray>("Repositories"), AdapterTypes = command.Value<JArray>("AdapterTypes"), Description = command.Value<string>("Description"), CreatedAt = command.Value<DateTime?>("CreatedAt"), UpdatedAt = command.Value<DateTime?>("UpdatedAt") }), command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray());

        return JObject.FromObject(new
        {
            Model = result
        });
    }

    public async Task<JObject> AddListAsync(JObject command)
    {
        // Each element of Models gets the same ten-field projection as AddAsync; Models is read
        // without a null check, unlike ReturnProperties.
        var result = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new { Name = x.Value<string>("Name"), Project = x.Value<string>("Project"), Kind = x.Value<string>("Kind"), VersionLine = x.Value<string>("VersionLine"), CurrentVersion = x.Value<string>("CurrentVersion"), Repositories = x.Value<JArray>("Repositories"), AdapterTypes = x.Value<JArray>("AdapterTypes"), Description = x.Value<string>("Description"), CreatedAt = x.Value<DateTime?>("CreatedAt"), UpdatedAt = x.Value<DateTime?>("UpdatedAt") })).ToArray(), command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray());

        return JObject.FromObject(new
        {
            Models = result
        });
    }

    public async Task<JObject> GetAsync(JObject command)
    {
        // A missing Id reads as 0, and WithVersion defaults to false.
        var result = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray());

        return JObject.FromObject(new
        {
            Model = result
        });
    }

    public async Task<JObject> GetAllAsync(JObject command)
    {
        var limit = command.Value<int?>("Limit");

        // Limit picks the repository overload: {"Limit": 20} calls the limited overload with 20,
        // while a command without Limit calls the one that takes no limit.
        var result = limit is not null ? await repository.GetAllAsync(limit.Value, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray()) : await repository.GetAllAsync(command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray());

        return JObject.FromObject(new
        {
            Models = result
        });
    }

    public async Task<JObject> GetListAsync(JObject command)
    {
        // Ids is required, and each entry is read as a long.
        var result = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray());

        return JObject.FromObject(new
        {
            Models = result
        });
    }

    public async Task<JObject> UpdateAsync(JObject command)
    {
        var model = (JObject)command["Model"];

        // The Id is taken from inside Model, and the whole Model, Id included, is passed as the
        // change set. Increment and Filter are optional, and a missing Increment casts to null.
        var result = await repository.UpdateAsync(model.Value<long>("Id"), model, new UpdateOptions { Increment = (JObject)command["Increment"], Filter = FilterNode.From(command["Filter"]), ExpectedVersion = command.Value<long?>("ExpectedVersion"), WithVersion = command.Value<bool?>("WithVersion") ?? false }, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray());

        return JObject.FromObject(new
        {
            Model = result
        });
    }

    public async Task<JObject> UpdateListAsync(JObject command)
    {
        var models = command["Models"].Cast<JObject>().ToArray();

        var ids = models.Select(x => x.Value<long>("Id")).ToArray();
        // Null entries are kept as null rather than dropped, so ExpectedVersions [3, null] becomes
        // {3, null} and stays in step with Models by position.
        var expectedVersions = command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? (long?)null : x.Value<long>()).ToArray();

        var result = await repository.UpdateListAsync(ids, models, expectedVersions, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray());

        return JObject.FromObject(new
        {
            Models = result
        });
    }

    public async Task<JObject> DeleteAsync(JObject command)
    {
        await repository.DeleteAsync(command.Value<long>("Id"));

        // Deletes return an empty object rather than echoing anything back.
        return new JObject();
    }

    public async Task<JObject> DeleteListAsync(JObject command)
    {
        await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray());

        return new JObject();
    }

    public async Task<JObject> DeleteAllAsync(JObject command)
    {
        // The command's contents are ignored.
        await repository.DeleteAllAsync();

        return new JObject();
    }

    public async Task<JObject> QueryFilterAsync(JObject command)
    {
        // Without Limit or Offset the query takes the first 100 rows from offset 0; Item1 of the
        // result carries the rows and Item2 the total.
        var result = await repository.QueryFilterAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray());

        return JObject.FromObject(new
        {
            Models = result.Item1,
            Total = result.Item2
        });
    }

    public async Task<JObject> QueryFilterFirstAsync(JObject command)
    {
        // Default falls back to false, and OrderBy is optional.
        var result = await repository.QueryFilterFirstAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray());

        return JObject.FromObject(new
        {
            Model = result
        });
    }

    public async Task<JObject> QueryFilterSingleAsync(JObject command)
    {
        // Unlike QueryFilterFirst, this call takes no OrderBy.
        var result = await repository.QueryFilterSingleAsync(FilterNode.From(command["Filter"]), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray());

        return JObject.FromObject(new
        {
            Model = result
        });
    }

    public async Task<JObject> ConfigAsync(JObject command)
    {
        // Ignores the command and serializes a freshly built model config.
        return JObject.FromObject(AdapterImageConfig.Value);
    }
}
