using System.Linq;
using System.Threading.Tasks;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;

namespace CRUD.Models.SchedulerJob;

// CRUD-исполнитель команд модели SchedulerJob
public class SchedulerJobCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
{
    private readonly ICRUDDapperSimpleRepository<JObject, SchedulerJobEntity, long> repository;

    public SchedulerJobCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, SchedulerJobEntity, long> repository) : base(SchedulerJobConfig.Value)
    {
        this.repository = repository;
    }

    /// <summary>
    /// Validation against SchedulerJobConfig runs before dispatch. A new command needs both a case
    /// here and an entry in Handlers.
    /// </summary>
    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
        base.ValidateCommand(commandName, command);
        return commandName switch
        {
            "Add" => AddAsync(command),
            "Get" => GetAsync(command),
            "GetAll" => GetAllAsync(command),
            "QueryFilter" => QueryFilterAsync(command),
            "QueryFilterFirst" => QueryFilterFirstAsync(command),
            "QueryFilterSingle" => QueryFilterSingleAsync(command),
            "Update" => UpdateAsync(command),
            "Config" => ConfigAsync(command),
            _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'SchedulerJob'")
        };
    }

    public async Task<JObject> AddAsync(JObject command)
    {
        // An absent ReturnProperties gives a null array, which is passed on as is.
        string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // Only these five fields are copied from the command. Id and any other keys are ignored.
        var result = new
        {
            Model = await repository.AddAsync(JObject.FromObject(new
            {
                Name = command.Value<string>("Name"),
                Process = command.Value<string>("Process"),
                Cron = command.Value<string>("Cron"),
                Enabled = command.Value<bool>("Enabled"),
                Retry = command.Value<JObject>("Retry")
            }), returnProperties)
        };
        return JObject.FromObject(result);
    }

    public async Task<JObject> GetAsync(JObject command)
    {
        string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        var result = new { Model = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, returnProperties) };
        return JObject.FromObject(result);
    }

    public async Task<JObject> GetAllAsync(JObject command)
    {
        string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        var result = new
        {
            Models = command.Value<int?>("Limit") != null
                ? await repository.GetAllAsync(command.Value<int>("Limit"), command.Value<bool?>("WithVersion") ?? false, returnProperties)
                : await repository.GetAllAsync(command.Value<bool?>("WithVersion") ?? false, returnProperties)
        };
        return JObject.FromObject(result);
    }

    public async Task<JObject> UpdateAsync(JObject command)
    {
        string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        JObject model = (JObject)command["Model"];
        var options = new UpdateOptions
        {
            Increment = (JObject)command["Increment"],
            Filter = FilterNode.From(command["Filter"]),
            ExpectedVersion = command.Value<long?>("ExpectedVersion"),
            WithVersion = command.Value<bool?>("WithVersion") ?? false
        };
        // The Id is read from inside Model, not from the top level of the command.
        var result = new { Model = await repository.UpdateAsync(model.Value<long>("Id"), model, options, returnProperties) };
        return JObject.FromObject(result);
    }

    public async Task<JObject> QueryFilterAsync(JObject command)
    {
        string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // Without Limit and Offset, the first 100 rows are returned. TotalCount is the
        // repository's total count, not the size of this page.
        var (models, total) = await repository.QueryFilterAsync(FilterNode.From(command["Filter"]),
            command["OrderBy"]?.ToObject<OrderBy>(),
            command.Value<int?>("Limit") ?? 100,
            command.Value<int?>("Offset") ?? 0,
            command.Value<bool?>("WithVersion") ?? false,
            returnProperties);
        return JObject.FromObject(new { Models = models, TotalCount = total });
    }

    public async Task<JObject> QueryFilterFirstAsync(JObject command)
    {
        string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        var model = await repository.QueryFilterFirstAsync(FilterNode.From(command["Filter"]),
            command["OrderBy"]?.ToObject<OrderBy>(),
            command.Value<bool?>("Default") ?? false,
            command.Value<bool?>("WithVersion") ?? false,
            returnProperties);
        return JObject.FromObject(new { Model = model });
    }

    public async Task<JObject> QueryFilterSingleAsync(JObject command)
    {
        string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        var model = await repository.QueryFilterSingleAsync(FilterNode.From(command["Filter"]),
            command.Value<bool?>("Default") ?? false,
            command.Value<bool?>("WithVersion") ?? false,
            returnProperties);
        return JObject.FromObject(new { Model = model });
    }

    public async Task<JObject> ConfigAsync(JObject command)
    {
        // This returns the same config object that the base validator was built with.
        return JObject.FromObject(SchedulerJobConfig.Value);
    }
}
