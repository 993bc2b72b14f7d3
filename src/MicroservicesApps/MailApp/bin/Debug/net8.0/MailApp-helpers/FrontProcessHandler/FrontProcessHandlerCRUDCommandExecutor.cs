/*
 * Runs the CRUD actions of the FrontProcessHandler model against a repository keyed by long ids.
 * ExecuteAsync first calls the inherited ValidateCommand, then dispatches by action name to one
 * method per action. Each method reads its arguments from the JSON command, filling in defaults
 * for optional flags, and calls the matching repository method. It then wraps the outcome: single
 * results and lists under Property, query pages under Data and TotalCount, and deletes as an empty
 * object.
 */
namespace CRUD.Models.FrontProcessHandler;

using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;

public class FrontProcessHandlerCRUDCommandExecutor : BaseModelValidation,
    ICRUDCommandExecutor
{
    /// <summary>
    /// The only data access for every action except Config, which reads the static model
    /// configuration instead.
    /// </summary>
    private readonly ICRUDSimpleRepository<JObject, FrontProcessHandlerEntity, long> repository;

    public FrontProcessHandlerCRUDCommandExecutor(
        ICRUDSimpleRepository<JObject, FrontProcessHandlerEntity, long> repository) : base(FrontProcessHandlerConfig.Value)
    {
        this.repository = repository;
    }

    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
        // Called before the switch, so it sees every command name, even ones the switch has no
        // case for.
        ValidateCommand(commandName, command);

        // Any name outside these fourteen cases raises HandlerNotConfigured; string matching is
        // case-sensitive, so "add" falls through to the error.
        return commandName switch
        {
            "Add" => this.AddAsync(command),
            "AddList" => this.AddListAsync(command),
            "Delete" => this.DeleteAsync(command),
            "DeleteAll" => this.DeleteAllAsync(command),
            "DeleteList" => this.DeleteListAsync(command),
            "Get" => this.GetAsync(command),
            "GetAll" => this.GetAllAsync(command),
            "GetList" => this.GetListAsync(command),
            "QueryFilter" => this.QueryFilterAsync(command),
            "QueryFilterFirst" => this.QueryFilterFirstAsync(command),
            "QueryFilterSingle" => this.QueryFilterSingleAsync(command),
            "Update" => this.UpdateAsync(command),
            "UpdateList" => this.UpdateListAsync(command),
            "Config" => this.ConfigAsync(command),
            _ => throw new SALCommandException(
                "HandlerNotConfigured",
                $"Действие '{commandName}' не входит в Handlers модели 'FrontProcessHandler'")
        };
    }

    public async Task<JObject> AddAsync(JObject command)
    {
        // ReturnProperties is optional; when the key is absent the array is null and is passed to
        // the repository as null.
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

        // Only the thirteen listed keys are copied into the stored object, so extra keys in the
        // command are dropped. Missing keys become null, except SaveCompleted and SaveManual,
        // which read as false through Value<bool>.
        var result = await this.repository.AddAsync(JObject.FromObject(new
        {
            Layer = command.Value<string>("Layer"),
            Channels = command.Value<JObject>("Channels"),
            Operation = command.Value<string>("Operation"),
            Method = command.Value<string>("Method"),
            ApiVersion = command.Value<string>("ApiVersion"),
            ProcessName = command.Value<string>("ProcessName"),
            Priority = command.Value<int?>("Priority"),
            HandlerType = command.Value<string>("HandlerType"),
            SaveCompleted = command.Value<bool>("SaveCompleted"),
            SaveManual = command.Value<bool>("SaveManual"),
            CommandDto = command.Value<JArray>("CommandDto"),
            ResultDto = command.Value<JArray>("ResultDto"),
            ErrorsDto = command.Value<JArray>("ErrorsDto"),
        }), returnProperties);
        return JObject.FromObject(new
        {
            Property = result
        });
    }

    public async Task<JObject> AddListAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Models must be present; each entry is mapped with the same field list as AddAsync, so a
        // change to one mapping needs the same change here.
        var result = await this.repository.AddListAsync(command["Models"]!.Select(x => JObject.FromObject(new
        {
            Layer = x.Value<string>("Layer"),
            Channels = x.Value<JObject>("Channels"),
            Operation = x.Value<string>("Operation"),
            Method = x.Value<string>("Method"),
            ApiVersion = x.Value<string>("ApiVersion"),
            ProcessName = x.Value<string>("ProcessName"),
            Priority = x.Value<int?>("Priority"),
            HandlerType = x.Value<string>("HandlerType"),
            SaveCompleted = x.Value<bool>("SaveCompleted"),
            SaveManual = x.Value<bool>("SaveManual"),
            CommandDto = x.Value<JArray>("CommandDto"),
            ResultDto = x.Value<JArray>("ResultDto"),
            ErrorsDto = x.Value<JArray>("ErrorsDto"),
        })).ToArray(), returnProperties);
        return JObject.FromObject(new
        {
            Property = result
        });
    }

    public async Task<JObject> GetAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

        // A missing Id reads as 0 through Value<long>, and WithVersion defaults to false.
        var result = await this.repository.GetAsync(
            id: command.Value<long>("Id"),
            withVersion: command.Value<bool?>("WithVersion") ?? false,
            returnProperties: returnProperties);
        return JObject.FromObject(new
        {
            Property = result
        });
    }

    public async Task<JObject> GetAllAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        var limit = command.Value<int?>("Limit");
        var withVersion = command.Value<bool?>("WithVersion") ?? false;
        // The overload is chosen by whether Limit is present: {"Limit": 50} calls the limited
        // overload with 50, while no Limit calls the overload that takes only the version flag and
        // return properties.
        var result = limit != null
            ? await this.repository.GetAllAsync(
                limit: limit.Value,
                withVersion: withVersion,
                returnProperties: returnProperties)
            : await this.repository.GetAllAsync(withVersion, returnProperties);
        return JObject.FromObject(new
        {
            Property = result
        });
    }

    public async Task<JObject> GetListAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Ids must be present; each element is read as a long, in the order given.
        var result = await this.repository.GetListAsync(
            ids: command["Ids"]!.Select(x => x.Value<long>()).ToArray(),
            withVersion: command.Value<bool?>("WithVersion") ?? false,
            returnProperties: returnProperties);
        return JObject.FromObject(new
        {
            Property = result
        });
    }

    public async Task<JObject> UpdateAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // The target Id is read from inside Model, not from the top level of the command, and the
        // whole Model is passed on as the update body.
        var model = (JObject)command["Model"]!;
        // Increment is null when the key is absent, and ExpectedVersion stays null when not sent.
        var options = new UpdateOptions
        {
            Increment = (JObject)command["Increment"]!,
            Filter = FilterNode.From(command["Filter"]),
            ExpectedVersion = command.Value<long?>("ExpectedVersion"),
            WithVersion = command.Value<bool?>("WithVersion") ?? false
        };
        var result = await this.repository
            .UpdateAsync(model.Value<long>("Id"), model, options, returnProperties);
        return JObject.FromObject(new
        {
            Property = result
        });
    }

    public async Task<JObject> UpdateListAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Ids are taken from each model in order, so ids[i] always belongs to models[i].
        var models = ((IEnumerable<dynamic>)command["Models"]!).Cast<JObject>().ToArray();
        var ids = models.Select(x => x.Value<long>("Id")).ToArray();
        // JSON nulls are kept as null entries so versions stay aligned by position with models:
        // [3, null] gives {3, null}. Without the key, the whole array is null.
        var expectedVersions = command["ExpectedVersions"]?.Select(x =>
            x.Type == JTokenType.Null ? null : x.Value<long?>()).ToArray();
        var result = await this.repository
            .UpdateListAsync(ids, models, expectedVersions, command.Value<bool?>("WithVersion") ?? false, returnProperties);
        return JObject.FromObject(new
        {
            Property = result
        });
    }

    public async Task<JObject> DeleteAsync(JObject command)
    {
        await this.repository.DeleteAsync(
            id: command.Value<long>("Id"));
        // Delete actions return an empty object rather than the removed data.
        return new JObject();
    }

    public async Task<JObject> DeleteListAsync(JObject command)
    {
        await this.repository.DeleteListAsync(
            ids: command["Ids"]!.Select(x => x.Value<long>()).ToArray());
        return new JObject();
    }

    public async Task<JObject> DeleteAllAsync(JObject command)
    {
        // The command's contents are not read here.
        await this.repository.DeleteAllAsync();
        return new JObject();
    }

    public async Task<JObject> QueryFilterAsync(JObject command)
    {
        // Limit defaults to 100 and Offset to 0, so a command with neither asks for 100 rows
        // starting at offset 0. Unlike the other reads, the reply carries Data and TotalCount
        // rather than Property.
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        (var data, var totalCount) = await this.repository
            .QueryFilterAsync(FilterNode.From(command["Filter"])!, command["OrderBy"]?.ToObject<OrderBy>()!, command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, command.Value<bool?>("WithVersion") ?? false, returnProperties);
        return JObject.FromObject(new
        {
            Data = data,
            TotalCount = totalCount
        });
    }

    public async Task<JObject> QueryFilterFirstAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Default and WithVersion both default to false; OrderBy is optional and passed as null
        // when absent.
        var result = await this.repository
            .QueryFilterFirstAsync(FilterNode.From(command["Filter"])!, command["OrderBy"]?.ToObject<OrderBy>()!, command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, returnProperties);
        return JObject.FromObject(new
        {
            Property = result
        });
    }

    public async Task<JObject> QueryFilterSingleAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
        // Unlike QueryFilterFirst, no OrderBy is read, so any ordering keys in the command are
        // ignored.
        var result = await this.repository
            .QueryFilterSingleAsync(FilterNode.From(command["Filter"]), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, returnProperties);
        return JObject.FromObject(new
        {
            Property = result
        });
    }

    public async Task<JObject> ConfigAsync(JObject command)
    {
        // Returns the static model configuration and ignores the command.
        return JObject.FromObject(FrontProcessHandlerConfig.Value);
    }
}
