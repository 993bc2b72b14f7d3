/*
 * Turns a named CRUD command, carried as a JSON object, into a call on a Dapper-backed repository
 * of ServerProjectEntity rows keyed by long, and wraps the repository's answer back into JSON.
 * ExecuteAsync validates the command against the model config and then dispatches on the name to
 * one method per action. Each method reads its own keys from the command, fills in defaults for
 * optional ones, calls the matching repository method and puts the answer under Result, Models or
 * Models plus TotalCount. The delete actions answer with an empty object. The only state is the
 * injected repository.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;

namespace CRUD.Models.ServerProject;
public class ServerProjectCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
{
    private readonly ICRUDDapperSimpleRepository<JObject, ServerProjectEntity, long> repository;

    /// <summary>
    /// The config given to the base class is the same ServerProjectConfig.Value that ConfigAsync
    /// returns, so validation and the reported config agree.
    /// </summary>
    public ServerProjectCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, ServerProjectEntity, long> repository)
        : base(ServerProjectConfig.Value)
    {
        this.repository = repository;
    }

    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
        // Validation runs before dispatch, so each action method receives a command that has
        // already passed the model's checks.
        ValidateCommand(commandName, command);

        // Names match exactly and case-sensitively. Because this method is not async, a name
        // outside these fourteen throws HandlerNotConfigured synchronously instead of returning a
        // faulted task.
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
            _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'ServerProject'")
        };
    }

    public async Task<JObject> AddAsync(JObject command)
    {
        // ReturnProperties is optional; when it is absent, returnProps stays null and is passed on
        // as null.
        var returnProps = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // Only these four fields are copied, so any other key in the command, an Id included,
        // never reaches the repository. A missing CreatedAt or UpdatedAt becomes null.
        var result = await repository.AddAsync(JObject.FromObject(new
        {
            ServerId = command.Value<long>("ServerId"),
            ProjectId = command.Value<long>("ProjectId"),
            CreatedAt = command.Value<DateTime?>("CreatedAt"),
            UpdatedAt = command.Value<DateTime?>("UpdatedAt"),
        }), returnProps);
        return JObject.FromObject(new { Result = result });
    }

    public async Task<JObject> AddListAsync(JObject command)
    {
        var returnProps = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // Models is read without a null check and must be present. Each element is rebuilt with
        // the same four fields as in AddAsync, in input order.
        var result = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new
        {
            ServerId = x.Value<long>("ServerId"),
            ProjectId = x.Value<long>("ProjectId"),
            CreatedAt = x.Value<DateTime?>("CreatedAt"),
            UpdatedAt = x.Value<DateTime?>("UpdatedAt"),
        })).ToArray(), returnProps);
        return JObject.FromObject(new { Models = result });
    }

    public async Task<JObject> GetAsync(JObject command)
    {
        var returnProps = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        var result = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, returnProps);
        return JObject.FromObject(new { Result = result });
    }

    public async Task<JObject> GetAllAsync(JObject command)
    {
        var returnProps = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        var limit = command.Value<int?>("Limit");
        var withVersion = command.Value<bool?>("WithVersion") ?? false;
        
        // A present Limit picks the counted overload, so Limit 10 calls GetAllAsync(10, ...);
        // without a Limit, the overload without a count is used.
        var m = limit.HasValue
            ? await repository.GetAllAsync(limit.Value, withVersion, returnProps)
            : await repository.GetAllAsync(withVersion, returnProps);
        return JObject.FromObject(new { Models = m });
    }

    public async Task<JObject> GetListAsync(JObject command)
    {
        var returnProps = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        var result = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") ?? false, returnProps);
        return JObject.FromObject(new { Models = result });
    }

    public async Task<JObject> UpdateAsync(JObject command)
    {
        var returnProps = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // The Id of the record to change is read from inside Model, not from the top level of the
        // command.
        var data = (JObject)command["Model"];
        // Increment, Filter and ExpectedVersion are optional; when absent, Increment and
        // ExpectedVersion stay null.
        var updateOptions = new UpdateOptions
        {
            Increment = (JObject)command["Increment"],
            Filter = FilterNode.From(command["Filter"]),
            ExpectedVersion = command.Value<long?>("ExpectedVersion"),
            WithVersion = command.Value<bool?>("WithVersion") ?? false,
        };

        var result = await repository.UpdateAsync(data.Value<long>("Id"), data, updateOptions, returnProps);
        return JObject.FromObject(new { Result = result });
    }

    public async Task<JObject> UpdateListAsync(JObject command)
    {
        var returnProps = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        #pragma warning disable CS8619 JObject поддерживает неявное преобразование. Отключение предупреждения требуется для компиляции под .net framework
        // Every element of Models must be a JSON object, because Cast<JObject> fails on any other
        // token type.
        var models = ((JArray)command["Models"]).Cast<JObject>().ToArray();
        #pragma warning restore CS8619
        var ids = models.Select(x => x.Value<long>("Id")).ToArray();
        // Null entries are kept as null instead of being dropped, so the array stays index-aligned
        // with models; [3, null] yields {3, null}.
        var expectedVersions = command["ExpectedVersions"]?.Select(x => x.Type is JTokenType.Null ? (long?)null : x.Value<long>()).ToArray();

        var result = await repository.UpdateListAsync(ids, models, expectedVersions, command.Value<bool?>("WithVersion") ?? false, returnProps);

        return JObject.FromObject(new { Models = result });
    }

    public async Task<JObject> DeleteAsync(JObject command)
    {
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
        // No key of the command is read here, and the repository call takes no arguments.
        await repository.DeleteAllAsync();

        return new JObject();
    }

    public async Task<JObject> QueryFilterAsync(JObject command)
    {
        var returnProps = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // Limit defaults to 100 and Offset to 0, so a command with only a Filter asks for the
        // first 100 matches along with TotalCount. OrderBy is deserialized only when present.
        var (models, totalCount) = await repository.QueryFilterAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, command.Value<bool?>("WithVersion") ?? false, returnProps);

        return JObject.FromObject(new { Models = models, TotalCount = totalCount });
    }

    public async Task<JObject> QueryFilterFirstAsync(JObject command)
    {
        var returnProps = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // Default falls back to false. Unlike QueryFilterAsync, this method takes no Limit or
        // Offset.
        var result = await repository.QueryFilterFirstAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, returnProps);
        return JObject.FromObject(new { Result = result });
    }

    public async Task<JObject> QueryFilterSingleAsync(JObject command)
    {
        var returnProps = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // Unlike QueryFilterFirstAsync, no OrderBy is read.
        var result = await repository.QueryFilterSingleAsync(FilterNode.From(command["Filter"]),  command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, returnProps);
        return JObject.FromObject(new { Result = result });
    }

    /// <summary>
    /// Ignores the command and returns the model config serialized to JSON. It has no await, so it
    /// completes synchronously.
    /// </summary>
    public async Task<JObject> ConfigAsync(JObject command) => JObject.FromObject(ServerProjectConfig.Value);
}
