/*
 * Exposes the ServerOperation model as named JSON commands over a generic repository keyed by long
 * ids. Each command handler class resolves the loaded "ServerOperation" service from the manager
 * when a command arrives and forwards the payload under its own fixed action name. The executor
 * validates the command, chooses a method by action name, unpacks the JSON fields into repository
 * arguments and wraps the result as Model, Models or Models plus Total. Every class here is built
 * on BaseModelValidation with the same ServerOperationConfig.Value, so validation and command
 * schemas come from one shared model configuration.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using CRUD.Core.Syntax.Common;

namespace CRUD.Models.ServerOperation;

/// <summary>
/// Исполнитель CRUD-команд для сущности ServerOperation.
/// Направляет команды модели в репозиторий.
/// </summary>
public class ServerOperationCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
{
    /// <summary>
    /// Every action goes through this one repository, which takes and returns JObject rows and uses
    /// long ids.
    /// </summary>
    private readonly ICRUDDapperSimpleRepository<JObject, ServerOperationEntity, long> repository;

    /// <summary>
    /// The base class receives ServerOperationConfig.Value, the same configuration that ConfigAsync
    /// returns and that the handlers use to build their schemas.
    /// </summary>
    public ServerOperationCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, ServerOperationEntity, long> repository) : base(ServerOperationConfig.Value)
    {
        this.repository = repository;
    }

    /// <summary>
    /// This method is not async, so an exception from ValidateCommand or from the default branch is
    /// thrown straight to the caller instead of coming back as a faulted task.
    /// </summary>
    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
        // Validation runs before dispatch, so a command that fails it never reaches the
        // repository.
        ValidateCommand(commandName, command);

        // Names must match exactly, including case; for example "add" falls through to the default
        // branch and throws HandlerNotConfigured.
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
            
            _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'ServerOperation'")
        };
    }


    /// <summary>
    /// Handles "Add" for one entity and returns it under the key Model.
    /// </summary>
    public async Task<JObject> AddAsync(JObject command)
    {
        // If ReturnProperties is missing, the null-conditional skips both Select and ToArray, so
        // the repository receives null rather than an empty array.
        var returnProperties = command["ReturnProperties"]
            ?.Select(x => x.Value<string>())
            .ToArray();
        // Only the ten listed fields are copied, so any other property in the command, such as Id,
        // is not passed on. Nullable targets such as ContourId or FinishedAt become null when
        // their keys are missing.
        return JObject.FromObject(new
        {
            Model = await repository.AddAsync(JObject.FromObject(new { ServerId = command.Value<long>("ServerId"), ContourId = command.Value<long?>("ContourId"), Type = command.Value<string>("Type"), Status = command.Value<string>("Status"), Summary = command.Value<string>("Summary"), LogFile = command.Value<string>("LogFile"), ProcessId = command.Value<long?>("ProcessId"), FinishedAt = command.Value<DateTime?>("FinishedAt"), CreatedAt = command.Value<DateTime?>("CreatedAt"), UpdatedAt = command.Value<DateTime?>("UpdatedAt") }), returnProperties)
        });
    }

    /// <summary>
    /// Handles "AddList" and returns the repository's result under the key Models.
    /// </summary>
    public async Task<JObject> AddListAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]
            ?.Select(x => x.Value<string>())
            .ToArray();
        // Models is read without a null-conditional, so the command must contain it; each element
        // is reduced to the same ten fields that AddAsync copies.
        return JObject.FromObject(new
        {
            Models = await repository.AddListAsync(command["Models"]
            .Select(x => JObject.FromObject(new { ServerId = x.Value<long>("ServerId"), ContourId = x.Value<long?>("ContourId"), Type = x.Value<string>("Type"), Status = x.Value<string>("Status"), Summary = x.Value<string>("Summary"), LogFile = x.Value<string>("LogFile"), ProcessId = x.Value<long?>("ProcessId"), FinishedAt = x.Value<DateTime?>("FinishedAt"), CreatedAt = x.Value<DateTime?>("CreatedAt"), UpdatedAt = x.Value<DateTime?>("UpdatedAt") })).ToArray(), returnProperties)
        });
    }

    /// <summary>
    /// WithVersion defaults to false when it is missing or null, and the same default is used by
    /// every read and update method below.
    /// </summary>
    public async Task<JObject> GetAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]
            ?.Select(x => x.Value<string>())
            .ToArray();
        return JObject.FromObject(new
        {
            Model = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, returnProperties)
        });
    }

    /// <summary>
    /// Handles "GetAll"; the presence of Limit decides which repository overload is called.
    /// </summary>
    public async Task<JObject> GetAllAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]
            ?.Select(x => x.Value<string>())
            .ToArray();
        var limit = command.Value<int?>("Limit");
        var withVersion = command.Value<bool?>("WithVersion") ?? false;
        // With {"Limit": 10} the overload that takes a limit gets 10; with no Limit the overload
        // without one is called.
        var models = limit.HasValue
            ? await repository.GetAllAsync(limit.Value, withVersion, returnProperties)
            : await repository.GetAllAsync(withVersion, returnProperties);
        return JObject.FromObject(new { Models = models });
    }

    /// <summary>
    /// Ids must be present, and each element is converted to long in the order given before the
    /// lookup.
    /// </summary>
    public async Task<JObject> GetListAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]
            ?.Select(x => x.Value<string>())
            .ToArray();
        return JObject.FromObject(new
        {
            Models = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") ?? false, returnProperties)
        });
    }

    /// <summary>
    /// Handles "Update" for one entity, with optional conditions and increments passed in
    /// UpdateOptions.
    /// </summary>
    public async Task<JObject> UpdateAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]
            ?.Select(x => x.Value<string>())
            .ToArray();
        // Model must be a JSON object, because it is cast to JObject here and later supplies its
        // own Id.
        var model = (JObject)command["Model"];
        // Increment is cast to JObject, while Filter, ExpectedVersion and WithVersion are copied
        // as they arrive; the repository decides how each option is applied.
        var opts = new UpdateOptions
        {
            Increment = (JObject)command["Increment"],
            Filter = SAL.Schema.Filters.FilterNode.From(command["Filter"]),
            ExpectedVersion = command.Value<long?>("ExpectedVersion"),
            WithVersion = command.Value<bool?>("WithVersion") ?? false
        };
        // The Id comes from inside Model, not from the top level of the command, and the whole
        // Model object is passed along with it.
        return JObject.FromObject(new
        {
            Model = await repository.UpdateAsync(model.Value<long>("Id"), model, opts, returnProperties)
        });
    }

    /// <summary>
    /// Handles "UpdateList"; ids, models and expected versions are built as arrays in the order of
    /// the Models input.
    /// </summary>
    public async Task<JObject> UpdateListAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]
            ?.Select(x => x.Value<string>())
            .ToArray();
        var models = command["Models"].Cast<JObject>().ToArray();
        // Element i of ids is the Id of element i of models, so the two arrays always have the
        // same length and order.
        var ids = models.Select(x => x.Value<long>("Id")).ToArray();
        // JSON nulls are mapped to null entries, so positions stay intact: [3, null, 5] becomes 3,
        // null, 5. When the key is missing, the whole array is null.
        var expectedVersions = command["ExpectedVersions"]
            ?.Select(x => x.Type == JTokenType.Null ? (long?)null : x.Value<long>())
            .ToArray();
        return JObject.FromObject(new
        {
            Models = await repository.UpdateListAsync(ids, models, expectedVersions, command.Value<bool?>("WithVersion") ?? false, returnProperties)
        });
    }

    /// <summary>
    /// Delete methods return an empty JObject, so a successful call gives {} with no entity data.
    /// </summary>
    public async Task<JObject> DeleteAsync(JObject command)
    {
        await repository.DeleteAsync(command.Value<long>("Id"));
        return new JObject();
    }

    public async Task<JObject> DeleteListAsync(JObject command)
    {
        // Ids must be present; every element is converted to long before the delete call.
        await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray());
        return new JObject();
    }

    public async Task<JObject> DeleteAllAsync(JObject command)
    {
        // The command body is not read; the call goes to the repository's DeleteAll with no
        // arguments.
        await repository.DeleteAllAsync();
        return new JObject();
    }

    public async Task<JObject> QueryFilterAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // Limit defaults to 100 and Offset to 0, so a command with only a Filter gets the first
        // 100 matches. OrderBy is optional and stays null when missing.
        var (models, total) = await repository.QueryFilterAsync(SAL.Schema.Filters.FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<SAL.Schema.Filters.OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, command.Value<bool?>("WithVersion") ?? false, returnProperties);
        // The result carries the page under Models and the repository's total under Total.
        return JObject.FromObject(new { Models = models, Total = total });
    }

    public async Task<JObject> QueryFilterFirstAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // Default is passed as a flag and defaults to false; how the repository uses it when there
        // is no match is decided there.
        return JObject.FromObject(new { Model = await repository.QueryFilterFirstAsync(SAL.Schema.Filters.FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<SAL.Schema.Filters.OrderBy>(), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, returnProperties) });
    }

    public async Task<JObject> QueryFilterSingleAsync(JObject command)
    {
        var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
        // This variant takes no OrderBy, unlike QueryFilterFirst, and otherwise uses the same
        // Default and WithVersion defaults.
        return JObject.FromObject(new { Model = await repository.QueryFilterSingleAsync(SAL.Schema.Filters.FilterNode.From(command["Filter"]), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, returnProperties) });
    }

    /// <summary>
    /// Returns the model configuration serialized to JSON without reading the command and without
    /// awaiting anything.
    /// </summary>
    public async Task<JObject> ConfigAsync(JObject command)
    {
        return JObject.FromObject(ServerOperationConfig.Value);
    }
}

/// <summary>
/// Обработчик команды сущности ServerOperation.
/// Добавить новую сущность.
/// </summary>
[Command("ServerOperations.Add")]
public class ServerOperationAddCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    /// <summary>
    /// The manager is asked for the service on every call instead of once at construction, so a
    /// model loaded later is still found.
    /// </summary>
    private readonly ICRUDServiceManager _manager;

    public ServerOperationAddCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    /// <summary>
    /// The incoming commandName is not used; the payload is always sent as the "Add" action. If the
    /// service is not loaded, ModelNotLoaded is thrown.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
    {
        var service = _manager.GetService("ServerOperation")
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        return await service.ExecuteAsync("Add", command);
    }

    /// <summary>
    /// The schema is built from the inherited _config for the "Add" action, whatever commandName is
    /// passed.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "Add");

    /// <summary>
    /// Returning null means no result schema is declared for this command.
    /// </summary>
    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

/// <summary>
/// Обработчик команды сущности ServerOperation.
/// Добавить список сущностей.
/// </summary>
[Command("ServerOperations.AddList")]
public class ServerOperationAddListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerOperationAddListCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    /// <summary>
    /// Sends the payload as the "AddList" action, or throws ModelNotLoaded when the manager returns
    /// null for the model name.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
    {
        var service = _manager.GetService("ServerOperation")
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        return await service.ExecuteAsync("AddList", command);
    }

    /// <summary>
    /// The schema is fixed to the "AddList" action of the shared configuration.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "AddList");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

/// <summary>
/// Обработчик команды сущности ServerOperation.
/// Удалить существующую сущность по уникальному идентификатору.
/// </summary>
[Command("ServerOperations.Delete")]
public class ServerOperationDeleteCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerOperationDeleteCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    /// <summary>
    /// Sends the payload as the "Delete" action, so the payload needs the Id that DeleteAsync
    /// reads.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
    {
        var service = _manager.GetService("ServerOperation")
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        return await service.ExecuteAsync("Delete", command);
    }

    /// <summary>
    /// The schema is fixed to the "Delete" action of the shared configuration.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "Delete");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

/// <summary>
/// Обработчик команды сущности ServerOperation.
/// Удалить все существующие сущности.
/// </summary>
[Command("ServerOperations.DeleteAll")]
public class ServerOperationDeleteAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerOperationDeleteAllCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    /// <summary>
    /// Sends the payload as the "DeleteAll" action; the executor does not read the payload for this
    /// action.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
    {
        var service = _manager.GetService("ServerOperation")
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        return await service.ExecuteAsync("DeleteAll", command);
    }

    /// <summary>
    /// The schema is fixed to the "DeleteAll" action of the shared configuration.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "DeleteAll");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

/// <summary>
/// Обработчик команды сущности ServerOperation.
/// Удалить список сущностей по уникальным идентификаторам.
/// </summary>
[Command("ServerOperations.DeleteList")]
public class ServerOperationDeleteListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerOperationDeleteListCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    /// <summary>
    /// Sends the payload as the "DeleteList" action, which requires an Ids array.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
    {
        var service = _manager.GetService("ServerOperation")
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        return await service.ExecuteAsync("DeleteList", command);
    }

    /// <summary>
    /// The schema is fixed to the "DeleteList" action of the shared configuration.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "DeleteList");

    /// <summary>
    /// As with the other handlers, no result schema is declared.
    /// </summary>
    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}
