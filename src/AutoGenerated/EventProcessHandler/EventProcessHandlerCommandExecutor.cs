/*
 * Turns a named CRUD action and its JSON command into calls on a typed repository of
 * EventProcessHandler records keyed by long. ExecuteAsync is the single entry: it validates the
 * command against the model config given to the base class, then switches to one method per
 * action. Each method reads its arguments by property name, fills in defaults for optional flags
 * and paging, and replies with { Result }, { Result, Total } or an empty object.
 */
using CRUD.Core.Implementations.Validation;
using CRUD.Models.EventProcessHandler;
using CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CRUD.Models.EventProcessHandler;

public class EventProcessHandlerCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
{
    private readonly ICRUDSimpleRepository<JObject, EventProcessHandlerEntity, long> repository;

	public EventProcessHandlerCRUDCommandExecutor(ICRUDSimpleRepository<JObject, EventProcessHandlerEntity, long> repository) : base(EventProcessHandlerConfig.Value)
	{
		this.repository = repository;
	}

	public Task<JObject> ExecuteAsync(string commandName, JObject command)
	{
		// Validation runs before the switch, so whatever the base check raises happens before any
		// repository call, even for an unknown action.
		ValidateCommand(commandName, command);

		switch (commandName)
		{
			case "Add":
				return AddAsync(command);
			case "AddList":
				return AddListAsync(command);
			case "Delete":
				return DeleteAsync(command);
			case "DeleteAll":
				return DeleteAllAsync(command);
			case "DeleteList":
				return DeleteListAsync(command);
			case "Get":
				return GetAsync(command);
			case "GetAll":
				return GetAllAsync(command);
			case "GetList":
				return GetListAsync(command);
			case "QueryFilter":
				return QueryFilterAsync(command);
			case "QueryFilterFirst":
				return QueryFilterFirstAsync(command);
			case "QueryFilterSingle":
				return QueryFilterSingleAsync(command);
			case "Update":
				return UpdateAsync(command);
			case "UpdateList":
				return UpdateListAsync(command);
			case "Config":
				return ConfigAsync(command);
			default:
				// Names outside this list, including ones that differ only in casing, end here
				// with HandlerNotConfigured.
				throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'EventProcessHandler'");
		}
	}

	public async Task<JObject> AddAsync(JObject command)
	{
		// A new object is built from just these six fields, so any other property in the command,
		// such as an Id, never reaches the repository; ReturnProperties is optional and becomes
		// null when absent.
		var result = await repository.AddAsync(JObject.FromObject(new
		{
			Layer = command.Value<string>("Layer"),
			Event = command.Value<string>("Event"),
			ProcessName = command.Value<string>("ProcessName"),
			Filter = command.Value<JObject?>("Filter"),
			SaveCompleted = command.Value<bool>("SaveCompleted"),
			SaveManual = command.Value<bool>("SaveManual"),
		}), command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

		return JObject.FromObject(new
		{
			Result = result,
		});
	}

	public async Task<JObject> AddListAsync(JObject command)
	{
		// Each element of Models is reduced to the same six fields as in AddAsync, and the whole
		// batch goes to the repository in one call, in input order.
		var result = await repository.AddListAsync((from x in command["Models"] select JObject.FromObject(new
		{
			Layer = x.Value<string>("Layer"),
			Event = x.Value<string>("Event"),
			ProcessName = x.Value<string>("ProcessName"),
			Filter = x.Value<JObject?>("Filter"),
			SaveCompleted = x.Value<bool>("SaveCompleted"),
			SaveManual = x.Value<bool>("SaveManual"),
		})).ToArray(), command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

		return JObject.FromObject(new
		{
			Result = result,
		});
	}

	public async Task<JObject> GetAsync(JObject command)
	{
		var result = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

		return JObject.FromObject(new
		{
			Result = result,
		});
	}

	public async Task<JObject> GetAllAsync(JObject command)
	{
		// A Limit in the command selects the limited overload, so Limit 50 calls GetAllAsync(50,
		// ...); without it the overload that takes no limit is used, and WithVersion defaults to
		// false in both.
		var result = command.Value<int?>("Limit") is { } limit
			? await repository.GetAllAsync(limit, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray())
		    : await repository.GetAllAsync(command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

		return JObject.FromObject(new
		{
			Result = result,
		});
	}

	public async Task<JObject> GetListAsync(JObject command)
	{
		var result = await repository.GetListAsync((from x in command["Ids"] select x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

		return JObject.FromObject(new
		{
			Result = result,
		});
	}

	public async Task<JObject> UpdateAsync(JObject command)
	{
		// The Id comes from inside Model, not from the command root, and the whole Model object is
		// passed on as the changes.
		var model = ((JObject)command["Model"]!);
		var result = await repository.UpdateAsync(model.Value<long>("Id"), model, new()
		{
			Increment = ((JObject)command["Increment"]!),
			Filter = FilterNode.From(command["Filter"]),
			ExpectedVersion = command.Value<long?>("ExpectedVersion"),
			WithVersion = command.Value<bool?>("WithVersion") ?? false,
		}, command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

		return JObject.FromObject(new
		{
			Result = result,
		});
	}

	public async Task<JObject> UpdateListAsync(JObject command)
	{
		// Ids are read from the models in order, so the i-th id, model and expected version all
		// describe the same record.
		var models = command["Models"]!.Cast<JObject>().ToArray();
		var ids = models.Select(x => x.Value<long>("Id")).ToArray();
		// ExpectedVersions is optional, and JSON nulls stay null instead of being read as 0, so
		// [3, null] means version 3 for the first model and no expected version for the second.
		var versions = command["ExpectedVersions"]?.Select(x => x.Type != JTokenType.Null ? x.Value<long>() : (long?)null).ToArray();
		var result = await repository.UpdateListAsync(ids, models, versions, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

		return JObject.FromObject(new
		{
			Result = result,
		});
	}

	public async Task<JObject> DeleteAsync(JObject command)
	{
		await repository.DeleteAsync(command.Value<long>("Id"));

		// Deletes reply with an empty JSON object because nothing is read back.
		return new();
	}

	public async Task<JObject> DeleteListAsync(JObject command)
	{
		await repository.DeleteListAsync((from x in command["Ids"] select x.Value<long>()).ToArray());

		return new();
	}

	public async Task<JObject> DeleteAllAsync(JObject command)
	{
		await repository.DeleteAllAsync();

		return new();
	}

	public async Task<JObject> QueryFilterAsync(JObject command)
	{
		// Paging defaults to Limit 100 and Offset 0 when absent, and the repository's pair is
		// split so its first item becomes Result and its second Total.
		var result = await repository.QueryFilterAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy?>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

		return JObject.FromObject(new
		{
			Result = result.Item1,
			Total = result.Item2,
		});
	}

	public async Task<JObject> QueryFilterFirstAsync(JObject command)
	{
		// Default is passed through, false when absent, along with an optional OrderBy;
		// QueryFilterSingleAsync below takes the same inputs except OrderBy.
		var result = await repository.QueryFilterFirstAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy?>(), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

		return JObject.FromObject(new
		{
			Result = result,
		});
	}

	public async Task<JObject> QueryFilterSingleAsync(JObject command)
	{
		var result = await repository.QueryFilterSingleAsync(FilterNode.From(command["Filter"]), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

		return JObject.FromObject(new
		{
			Result = result,
		});
	}

	public async Task<JObject> ConfigAsync(JObject command)
	{
		// Returns the model's static config serialized to JSON, and the command's content is not
		// read.
		return JObject.FromObject(EventProcessHandlerConfig.Value);
	}
}
