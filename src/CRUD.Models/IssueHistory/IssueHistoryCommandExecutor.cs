/*
 * Runs JSON commands for the IssueHistory model against a Dapper-backed repository and wraps each
 * result in a JObject. ExecuteAsync validates the command against the model config given to the
 * base class, then routes only Add, AddList, Get, QueryFilter and Config to their methods,
 * throwing SALCommandException for any other name. Most methods read optional ReturnProperties and
 * WithVersion fields, make one repository call, and return single results under "Value" and
 * collections under "Models". The repository, set once in the constructor, is the only state.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;

namespace CRUD.Models.IssueHistory;

/// <summary>
/// The other public methods (GetAll, GetList, Update, UpdateList, the deletes, QueryFilterFirst,
/// QueryFilterSingle) are not in the ExecuteAsync switch, so they run only when called directly.
/// </summary>
public class IssueHistoryCRUDCommandExecutor
    : BaseModelValidation, ICRUDCommandExecutor
{
    private readonly ICRUDDapperSimpleRepository<JObject, IssueHistoryEntity, long> repository;

    public IssueHistoryCRUDCommandExecutor(
        ICRUDDapperSimpleRepository<JObject, IssueHistoryEntity, long> repository)
        : base(IssueHistoryConfig.Value) =>
        this.repository = repository;

    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
        // Validation runs before the switch, ahead of any repository call.
        ValidateCommand(commandName, command);

        // A name outside the five cases fails here with HandlerNotConfigured, even if a matching
        // public method exists on this class.
        return commandName switch
        {
            "Add" => AddAsync(command),
            "AddList" => AddListAsync(command),
            "Get" => GetAsync(command),
            "QueryFilter" => QueryFilterAsync(command),
            "Config" => ConfigAsync(command),
            _ => throw new SALCommandException($"HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'IssueHistory'"),
        };
    }

    public async Task<JObject> AddAsync(JObject command)
    {
        // If ReturnProperties is absent, null is passed on. If it is present, each element becomes
        // a string, so ["Id","At"] becomes { "Id", "At" }.
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

        // Only these ten keys are copied into the insert payload, and any other key in the command
        // is dropped. The nullable reads let AuthId through CreatedAt stay null when they are
        // missing.
        var saved = await repository.AddAsync(JObject.FromObject(new 
        {
            IssueId = command.Value<long>("IssueId"),
            At = command.Value<DateTime>("At"),
            AuthId = command.Value<long?>("AuthId"),
            GroupId = command.Value<string?>("GroupId"),
            Kind = command.Value<string?>("Kind"),
            Field = command.Value<string?>("Field"),
            OldValue = command.Value<string?>("OldValue"),
            NewValue = command.Value<string?>("NewValue"),
            Comment = command.Value<string?>("Comment"),
            CreatedAt = command.Value<DateTime?>("CreatedAt"),
        }), returnProperties);

        return JObject.FromObject(new
        {
            Value = saved,
        });
    }

    public async Task<JObject> AddListAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

        // "Models" must be present. Each element is mapped with the same ten keys as AddAsync, and
        // the saved rows come back under "Models" rather than "Value".
        var saved = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new 
        {
            IssueId = x.Value<long>("IssueId"),
            At = x.Value<DateTime>("At"),
            AuthId = x.Value<long?>("AuthId"),
            GroupId = x.Value<string?>("GroupId"),
            Kind = x.Value<string?>("Kind"),
            Field = x.Value<string?>("Field"),
            OldValue = x.Value<string?>("OldValue"),
            NewValue = x.Value<string?>("NewValue"),
            Comment = x.Value<string?>("Comment"),
            CreatedAt = x.Value<DateTime?>("CreatedAt"),
        })).ToArray(), returnProperties);

        return JObject.FromObject(new
        {
            Models = saved,
        });
    }

    public async Task<JObject> GetAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

        // WithVersion falls back to false when it is missing or null.
        var got = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? default, returnProperties);

        return JObject.FromObject(new
        {
            Value = got,
        });
    }

    public async Task<JObject> GetAllAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

        var limit = command.Value<int?>("Limit");

        var withVersion = command.Value<bool?>("WithVersion") ?? default;

        // The Limit field picks the overload. Limit 50 calls GetAllAsync(50, ...), and no Limit
        // calls the overload without a row cap.
        var got = limit is not null
            ? await repository.GetAllAsync(limit.Value, withVersion, returnProperties)
            : await repository.GetAllAsync(withVersion, returnProperties);

        return JObject.FromObject(new
        {
            Models = got,
        });
    }

    public async Task<JObject> GetListAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

        // "Ids" must be present, and every element is read as a long before the call.
        var got = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") ?? default, returnProperties);

        return JObject.FromObject(new
        {
            Models = got,
        });
    }

    public async Task<JObject> UpdateAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

        // The model object supplies both the key (its Id) and the values to write. Increment,
        // Filter and ExpectedVersion below are each optional.
        var model = (JObject)command["Model"];

        var updateOptions = new UpdateOptions
        {
            Increment = (JObject)command["Increment"],
            Filter = FilterNode.From(command["Filter"]),
            ExpectedVersion = command.Value<long?>("ExpectedVersion"),
            WithVersion = command.Value<bool?>("WithVersion") ?? default,
        };

        var updated = await repository.UpdateAsync(model.Value<long>("Id"), model, updateOptions, returnProperties);

        return JObject.FromObject(new
        {
            Value = updated,
        });
    }

    public async Task<JObject> UpdateListAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

        var models = command["Models"].Cast<JObject>().ToArray();

        var ids = models.Select(x => x.Value<long>("Id")).ToArray();

        // JSON nulls are kept as null entries so that versions line up with models by position.
        // For example, [3, null] gives { 3, null }, which checks a version only for the first
        // model. If ExpectedVersions is absent, null is passed.
        var expectedVersions = command["ExpectedVersions"]?.Select(x => x.Type is not JTokenType.Null ? (long?)x.Value<long>() : null).ToArray();

        var updated = await repository.UpdateListAsync(ids, models, expectedVersions, command.Value<bool?>("WithVersion") ?? default, returnProperties);

        return JObject.FromObject(new
        {
            Models = updated,
        });
    }

    public async Task<JObject> DeleteAsync(JObject command)
    {
        await repository.DeleteAsync(command.Value<long>("Id"));

        // Deletes return an empty object, with no payload.
        return new JObject();
    }

    public async Task<JObject> DeleteListAsync(JObject command)
    {
        await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray());

        return new JObject();
    }

    public async Task<JObject> DeleteAllAsync(JObject command)
    {
        await repository.DeleteAllAsync();

        return new JObject();
    }

    public async Task<JObject> QueryFilterAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

        // Paging defaults to Limit 100 and Offset 0, so a command without them gets the first 100
        // matches. Count is returned alongside Models.
        var filtered = await repository.QueryFilterAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, command.Value<bool?>("WithVersion") ?? default, returnProperties);

        return JObject.FromObject(new
        {
            Models = filtered.Models,
            Count = filtered.Count,
        });
    }

    public async Task<JObject> QueryFilterFirstAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

        // The "Default" flag is passed through to the repository and falls back to false when
        // absent.
        var filtered = await repository.QueryFilterFirstAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<bool?>("Default") ?? default, command.Value<bool?>("WithVersion") ?? default, returnProperties);

        return JObject.FromObject(new
        {
            Value = filtered,
        });
    }

    public async Task<JObject> QueryFilterSingleAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

        var filtered = await repository.QueryFilterSingleAsync(FilterNode.From(command["Filter"]), command.Value<bool?>("Default") ?? default, command.Value<bool?>("WithVersion") ?? default, returnProperties);

        return JObject.FromObject(new
        {
            Value = filtered,
        });
    }

    public async Task<JObject> ConfigAsync(JObject command)
    {
        // The command is ignored, and the static model config is serialized as the whole response.
        return JObject.FromObject(IssueHistoryConfig.Value);
    }
}
