/*
 * Runs ReleaseInstall CRUD commands against a repository. Each attributed handler class is
 * registered under a "ReleaseInstalls.*" command name. On every call it looks up the service named
 * "ReleaseInstall" from the manager and forwards the command under a fixed action name to
 * ExecuteAsync. The executor validates the command, then switches on the name to a method that
 * reads fields from the JObject, calls the matching repository method and wraps the result as
 * Model, Models or Items with TotalCount. Executor and handlers both pass
 * ReleaseInstallConfig.Value to the base class, which backs validation and the command schemas.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Definitions;
using CRUD.Core.Syntax.Common;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;

namespace CRUD.Models.ReleaseInstall
{
  public class ReleaseInstallCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
  {
    /// <summary>
    /// Repository that stores ReleaseInstall rows keyed by long ids. It takes and returns JObject
    /// models.
    /// </summary>
    private readonly ICRUDDapperSimpleRepository<JObject, ReleaseInstallEntity, long> repository;

    public ReleaseInstallCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, ReleaseInstallEntity, long> repository)
      : base(ReleaseInstallConfig.Value)
    {
      this.repository = repository;
    }

    /// <summary>
    /// The method is not async, so an exception from ValidateCommand or from the default switch arm
    /// is thrown directly to the caller instead of coming back as a faulted task.
    /// </summary>
    public Task<JObject> ExecuteAsync(string commandName, JObject command)
    {
      // Runs for every name before dispatch, including names the switch then rejects.
      ValidateCommand(commandName, command);
      // Matching is exact and case-sensitive, so "add" falls to the default arm and raises
      // HandlerNotConfigured.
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
        _ => throw new SALCommandException(
            "HandlerNotConfigured",
            $"Действие '{commandName}' не входит в Handlers модели 'ReleaseInstall'")
      };
    }

    public async Task<JObject> AddAsync(JObject command)
    {
      // An absent ReturnProperties gives null, which is passed on to the repository unchanged.
      var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
      // Only the listed fields are copied, so any other key in the command, such as Id, is
      // dropped. A missing ReleaseId, ContourId or Phase becomes 0, and a missing nullable field
      // becomes null.
      var model = await repository.AddAsync(JObject.FromObject(new
      {
        ReleaseId = command.Value<long>("ReleaseId"),
        ContourId = command.Value<long>("ContourId"),
        PrevReleaseId = command.Value<long?>("PrevReleaseId"),
        PrevAppVersion = command.Value<string>("PrevAppVersion"),
        SnapshotName = command.Value<string>("SnapshotName"),
        Phase = command.Value<int>("Phase"),
        Status = command.Value<string>("Status"),
        ConfirmMode = command.Value<string>("ConfirmMode"),
        ConfirmedBy = command.Value<string>("ConfirmedBy"),
        ConfirmedAt = command.Value<DateTime?>("ConfirmedAt"),
        StartedAt = command.Value<DateTime?>("StartedAt"),
        FinishedAt = command.Value<DateTime?>("FinishedAt"),
        OperationId = command.Value<long?>("OperationId"),
        ProcessId = command.Value<long?>("ProcessId"),
        LogName = command.Value<string>("LogName"),
      }), returnProperties);

      return JObject.FromObject(new
      {
        Model = model
      });
    }
    public async Task<JObject> AddListAsync(JObject command)
    {
      var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
      // Models is required: if it is absent, Select throws ArgumentNullException. Each element is
      // mapped with the same field list as AddAsync, and input order is kept.
      var models = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new
      {
        ReleaseId = x.Value<long>("ReleaseId"),
        ContourId = x.Value<long>("ContourId"),
        PrevReleaseId = x.Value<long?>("PrevReleaseId"),
        PrevAppVersion = x.Value<string>("PrevAppVersion"),
        SnapshotName = x.Value<string>("SnapshotName"),
        Phase = x.Value<int>("Phase"),
        Status = x.Value<string>("Status"),
        ConfirmMode = x.Value<string>("ConfirmMode"),
        ConfirmedBy = x.Value<string>("ConfirmedBy"),
        ConfirmedAt = x.Value<DateTime?>("ConfirmedAt"),
        StartedAt = x.Value<DateTime?>("StartedAt"),
        FinishedAt = x.Value<DateTime?>("FinishedAt"),
        OperationId = x.Value<long?>("OperationId"),
        ProcessId = x.Value<long?>("ProcessId"),
        LogName = x.Value<string>("LogName"),
      })).ToArray(), returnProperties);

      return JObject.FromObject(new
      {
        Models = models
      });
    }
    public async Task<JObject> GetAsync(JObject command)
    {
      var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
      // A missing Id reads as 0. WithVersion is false unless the command sets it.
      var model = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, returnProperties);

      return JObject.FromObject(new
      {
        Model = model
      });
    }
    public async Task<JObject> GetAllAsync(JObject command)
    {
      var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
      var limit = command.Value<int?>("Limit");
      var withVersion = command.Value<bool?>("WithVersion") ?? false;
      // If Limit is present, the bounded overload is used; if it is absent, all rows are
      // requested.
      var models = limit.HasValue
        ? await repository.GetAllAsync(limit.Value, withVersion, returnProperties)
        : await repository.GetAllAsync(withVersion, returnProperties);

      return JObject.FromObject(new
      {
        Models = models
      });
    }
    public async Task<JObject> GetListAsync(JObject command)
    {
      var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
      // Each element of Ids must convert to long. An absent Ids throws ArgumentNullException from
      // Select.
      var ids = command["Ids"].Select(x => x.Value<long>()).ToArray();
      var models = await repository.GetListAsync(ids, command.Value<bool?>("WithVersion") ?? false, returnProperties);

      return JObject.FromObject(new
      {
        Models = models
      });
    }
    public async Task<JObject> UpdateAsync(JObject command)
    {
      var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
      // Model must be a JSON object or the cast throws. It is passed on whole, including its own
      // Id.
      var model = (JObject)command["Model"];
      // Increment is optional; when it is absent, the cast of a null token gives null.
      var increment = (JObject)command["Increment"];

      var updateOptions = new UpdateOptions()
      {
        Increment = increment,
        Filter = FilterNode.From(command["Filter"]),
        ExpectedVersion = command.Value<long?>("ExpectedVersion"),
        WithVersion = command.Value<bool?>("WithVersion") ?? false,
      };

      // The target row comes from Model.Id, not from a separate top-level field.
      var updatedModel = await repository.UpdateAsync(model.Value<long>("Id"), model, updateOptions, returnProperties);

      return JObject.FromObject(new
      {
        Model = updatedModel
      });
    }
    public async Task<JObject> UpdateListAsync(JObject command)
    {
      var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
      // Every entry in Models must be an object, or Cast throws InvalidCastException.
      var models = command["Models"].Cast<JObject>().ToArray();
      var ids = models.Select(x => x.Value<long>("Id")).ToArray();
      // JSON nulls are kept as null by position, so [3, null] becomes {3, null}. An absent
      // ExpectedVersions passes null.
      var expectedVersions = command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? default(long?) : x.Value<long>()).ToArray();

      // The ids, models and expectedVersions arrays line up by index.
      var updatedModels = await repository.UpdateListAsync(ids, models, expectedVersions, command.Value<bool?>("WithVersion") ?? false, returnProperties);

      return JObject.FromObject(new
      {
        Models = updatedModels
      });
    }
    public async Task<JObject> DeleteAsync(JObject command)
    {
      // Returns an empty object whatever the repository does; a missing Id reads as 0.
      await repository.DeleteAsync(command.Value<long>("Id"));

      return new JObject();
    }
    public async Task<JObject> DeleteListAsync(JObject command)
    {
      var ids = command["Ids"].Select(x => x.Value<long>()).ToArray();

      await repository.DeleteListAsync(ids);

      return new JObject();
    }
    public async Task<JObject> DeleteAllAsync(JObject command)
    {
      // The command body is ignored.
      await repository.DeleteAllAsync();

      return new JObject();
    }
    public async Task<JObject> QueryFilterAsync(JObject command)
    {
      var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();

      // If Limit and Offset are not given, the first page of 100 rows starting at offset 0 is
      // requested. OrderBy is optional and is deserialized only when present.
      var result = await repository.QueryFilterAsync(
        FilterNode.From(command["Filter"]),
        command["OrderBy"]?.ToObject<OrderBy>(),
        command.Value<int?>("Limit") ?? 100,
        command.Value<int?>("Offset") ?? 0,
        command.Value<bool?>("WithVersion") ?? false,
        returnProperties
        );

      // TotalCount is returned next to the page so callers can page further with Offset.
      return JObject.FromObject(new
      {
        Items = result.Items,
        TotalCount = result.TotalCount
      });
    }
    public async Task<JObject> QueryFilterFirstAsync(JObject command)
    {
      var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();

      // Default is false unless set and goes to the repository unchanged, as does the optional
      // OrderBy.
      var model = await repository.QueryFilterFirstAsync(
        FilterNode.From(command["Filter"]),
        command["OrderBy"]?.ToObject<OrderBy>(),
        command.Value<bool?>("Default") ?? false,
        command.Value<bool?>("WithVersion") ?? false,
        returnProperties
        );

      return JObject.FromObject(new
      {
        Model = model
      });
    }
    public async Task<JObject> QueryFilterSingleAsync(JObject command)
    {
      var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();

      // Unlike QueryFilterFirstAsync, no ordering is read or forwarded.
      var model = await repository.QueryFilterSingleAsync(
        FilterNode.From(command["Filter"]),
        command.Value<bool?>("Default") ?? false,
        command.Value<bool?>("WithVersion") ?? false,
        returnProperties
        );

      return JObject.FromObject(new
      {
        Model = model
      });
    }

    // Config
    public async Task<JObject> ConfigAsync(JObject command)
    {
      // Serializes the shared model configuration and ignores the command.
      return JObject.FromObject(ReleaseInstallConfig.Value);
    }
  }

  // Add
  [Command("ReleaseInstalls.Add", Exposure.Public)]
  public class ReleaseInstallAddCommandHandler : BaseModelValidation,
    IRawCommandHandler,
    ICommandSchemaProvider
  {
    /// <summary>
    /// Used on each call to resolve the executor by model name.
    /// </summary>
    private readonly ICRUDServiceManager _manager;

    public ReleaseInstallAddCommandHandler(ICRUDServiceManager manager)
      : base(ReleaseInstallConfig.Value)
    {
      _manager = manager;
    }

    /// <summary>
    /// commandName and context are ignored; the call is always forwarded as "Add". The service is
    /// looked up anew each time, and a null result raises ModelNotLoaded.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
      var model = _manager.GetService("ReleaseInstall")
        ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'ReleaseInstall' не загружена в рантайме");
      return await model.ExecuteAsync("Add", command);
    }

    /// <summary>
    /// Builds the input schema from the inherited _config for the Add action; the result schema
    /// below is null.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
      => CommandSchemas.Of(_config, "Add");

    public PropertyConfig[] GetResultSchema(string commandName)
      => null;
  }

  // AddList
  [Command("ReleaseInstalls.AddList", Exposure.Public)]
  public class ReleaseInstallAddListCommandHandler : BaseModelValidation,
    IRawCommandHandler,
    ICommandSchemaProvider
  {
    private readonly ICRUDServiceManager _manager;

    public ReleaseInstallAddListCommandHandler(ICRUDServiceManager manager)
      : base(ReleaseInstallConfig.Value)
    {
      _manager = manager;
    }

    /// <summary>
    /// Same lookup as the Add handler, but the command is forwarded as "AddList".
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
      var model = _manager.GetService("ReleaseInstall")
        ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'ReleaseInstall' не загружена в рантайме");
      return await model.ExecuteAsync("AddList", command);
    }

    /// <summary>
    /// Builds the schema from the config entry for AddList.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
      => CommandSchemas.Of(_config, "AddList");

    public PropertyConfig[] GetResultSchema(string commandName)
      => null;
  }

  // Delete
  [Command("ReleaseInstalls.Delete", Exposure.Public)]
  public class ReleaseInstallDeleteCommandHandler : BaseModelValidation,
    IRawCommandHandler,
    ICommandSchemaProvider
  {
    private readonly ICRUDServiceManager _manager;

    public ReleaseInstallDeleteCommandHandler(ICRUDServiceManager manager)
      : base(ReleaseInstallConfig.Value)
    {
      _manager = manager;
    }

    /// <summary>
    /// Forwarded as "Delete"; the executor replies with an empty object.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
      var model = _manager.GetService("ReleaseInstall")
        ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'ReleaseInstall' не загружена в рантайме");
      return await model.ExecuteAsync("Delete", command);
    }

    /// <summary>
    /// Builds the schema from the config entry for Delete.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
      => CommandSchemas.Of(_config, "Delete");

    public PropertyConfig[] GetResultSchema(string commandName)
      => null;
  }

  // DeleteAll
  [Command("ReleaseInstalls.DeleteAll", Exposure.Public)]
  public class ReleaseInstallDeleteAllCommandHandler : BaseModelValidation,
    IRawCommandHandler,
    ICommandSchemaProvider
  {
    private readonly ICRUDServiceManager _manager;

    public ReleaseInstallDeleteAllCommandHandler(ICRUDServiceManager manager)
      : base(ReleaseInstallConfig.Value)
    {
      _manager = manager;
    }

    /// <summary>
    /// Forwarded as "DeleteAll", which removes every row no matter what the command holds.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
      var model = _manager.GetService("ReleaseInstall")
        ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'ReleaseInstall' не загружена в рантайме");
      return await model.ExecuteAsync("DeleteAll", command);
    }

    /// <summary>
    /// Builds the schema from the config entry for DeleteAll; no result schema is given.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
      => CommandSchemas.Of(_config, "DeleteAll");

    public PropertyConfig[] GetResultSchema(string commandName)
      => null;
  }
}
