/*
 * Turns named CmdTesterCase commands, carried as JSON objects, into calls on a Dapper-backed
 * repository keyed by long ids. Each repository result comes back wrapped in a JObject under
 * "Result"; QueryFilter also adds "Total", and deletes return an empty object. ExecuteAsync first
 * validates the command against CmdTesterCaseConfig.Value through the base class, then picks the
 * handler by exact command name. Each handler reads its own fields from the command:
 * "ReturnProperties" as an optional list of names, "WithVersion" defaulting to false, and the
 * entity fields for writes. The injected repository is the only state the handlers share.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;

namespace CRUD.Models.CmdTesterCase;

public class CmdTesterCaseCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor {
  /// <summary>
  /// Set once in the constructor and used by every handler below.
  /// </summary>
  private readonly ICRUDDapperSimpleRepository<JObject, CmdTesterCaseEntity, long> repository;

  public CmdTesterCaseCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, CmdTesterCaseEntity, long> repository) : base(CmdTesterCaseConfig.Value) {
    this.repository = repository;
  }


  /// <summary>
  /// Validation runs before dispatch, so a command the base class rejects never reaches the
  /// repository. Matching is on the exact string, so "add" does not select "Add".
  /// </summary>
  public Task<JObject> ExecuteAsync(string commandName, JObject? command) {
    base.ValidateCommand(commandName, command);
    // Any name not listed here throws SALCommandException with code "HandlerNotConfigured" instead
    // of returning a task.
    return commandName switch {
      "Add"  => AddAsync(command!),
      "Get"  => GetAsync(command!),
      "GetAll"  => GetAllAsync(command!),
      "GetList"  => GetListAsync(command!),
      "QueryFilter"  => QueryFilterAsync(command!),
      "QueryFilterFirst"  => QueryFilterFirstAsync(command!),
      "QueryFilterSingle"  => QueryFilterSingleAsync(command!),
      "Update"  => UpdateAsync(command!),
      "Delete"  => DeleteAsync(command!),
      "Config"  => ConfigAsync(command!),
      _ => throw new SAL.Abstractions.SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'CmdTesterCase'")
    };
  }

  public async Task<JObject> AddAsync(JObject command) {
    // Holds the "ReturnProperties" names, or null when the key is absent; that null is passed on
    // to the repository unchanged.
    var withVersion = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
    // Only the seven listed fields are copied into a fresh JObject, so any other property in the
    // command, an Id for example, is not passed on. With Newtonsoft's Value<T>, a missing "Front"
    // reads as false and missing dates stay null.
    return JObject.FromObject(new { Result = await repository.AddAsync(JObject.FromObject(new { CommandName = command.Value<string>("CommandName"), Name = command.Value<string>("Name"), Description = command.Value<string>("Description"), Front = command.Value<bool>("Front"), Case = command.Value<string>("Case"), CreatedAt = command.Value<DateTime?>("CreatedAt"), UpdatedAt = command.Value<DateTime?>("UpdatedAt")}), withVersion) });
  }

  public async Task<JObject> AddListAsync(JObject command) {
    var withVersion = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
    // Applies the same seven-field mapping as AddAsync to each element of the required "Models"
    // array.
    return JObject.FromObject(new { Result = await repository.AddListAsync(command["Models"]!.Select(x => JObject.FromObject(new { CommandName = x.Value<string>("CommandName"), Name = x.Value<string>("Name"), Description = x.Value<string>("Description"), Front = x.Value<bool>("Front"), Case = x.Value<string>("Case"), CreatedAt = x.Value<DateTime?>("CreatedAt"), UpdatedAt = x.Value<DateTime?>("UpdatedAt")})).ToArray(), withVersion) });
  }

  public async Task<JObject> GetAsync(JObject command) {
    var withVersion = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
    // The "Id" field is read as a long, and "WithVersion" falls back to false when it is absent or
    // null.
    return JObject.FromObject(new { Result = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, withVersion) });
  }

  public async Task<JObject> GetAllAsync(JObject command) {
    var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
    var limit = command.Value<int?>("Limit");
    var withVersion = command.Value<bool?>("WithVersion") ?? false;
    // When "Limit" is present, the overload that takes a limit is used. For example, {"Limit":10}
    // calls GetAllAsync(10, false, null), while {} calls GetAllAsync(false, null).
    var result = limit.HasValue ?
      await repository.GetAllAsync(limit.Value, withVersion, returnProperties) :
      await repository.GetAllAsync(withVersion, returnProperties);
    return JObject.FromObject(new { Result = result });
  }

  public async Task<JObject> GetListAsync(JObject command) {
    var withVersion = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
    // "Ids" must be present, and each element is converted to a long in its original order.
    return JObject.FromObject(new { Result = await repository.GetListAsync(command["Ids"]!.Select(x => x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") ?? false, withVersion) });
  }

  public async Task<JObject> UpdateAsync(JObject command) {
    var withVersion = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
    // "Model" must be a JSON object. Its "Id" selects the row, and the whole object is passed as
    // the update body.
    var model = (JObject)command["Model"]!;
    // "Increment" and "ExpectedVersion" stay null when absent. "Filter" is parsed by
    // FilterNode.From from whatever token is there, including a missing one.
    var options = new UpdateOptions {
      Increment = (JObject?)command["Increment"],
      Filter = SAL.Schema.Filters.FilterNode.From(command["Filter"]),
      ExpectedVersion = command.Value<long?>("ExpectedVersion"),
      WithVersion = command.Value<bool?>("WithVersion") ?? false
    };
    return JObject.FromObject(new { Result = await repository.UpdateAsync(model.Value<long>("Id"), model, options, withVersion) });
  }

  public async Task<JObject> UpdateListAsync(JObject command) {
    var withVersion = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
    var models = command["Models"]!.Cast<JObject>().ToArray();
    var ids = models.Select(x => x.Value<long>("Id")).ToArray();
    // Entries line up by position with "Models", and a JSON null entry becomes a null expected
    // version for that model.
    var expectedVersions = command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? (long?)null : x.Value<long>()).ToArray();
    return JObject.FromObject(new { Result = await repository.UpdateListAsync(ids, models, expectedVersions, command.Value<bool?>("WithVersion") ?? false, withVersion) });
  }

  public async Task<JObject> DeleteAsync(JObject command) {
    // The returned object is empty whatever the repository did.
    await repository.DeleteAsync(command.Value<long>("Id"));
    return new JObject();
  }

  public async Task<JObject> DeleteListAsync(JObject command) {
    await repository.DeleteListAsync(command["Ids"]!.Select(x => x.Value<long>()).ToArray());
    return new JObject();
  }

  public async Task<JObject> DeleteAllAsync(JObject command) {
    await repository.DeleteAllAsync();
    return new JObject();
  }

  public async Task<JObject> QueryFilterAsync(JObject command) {
    var withVersion = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
    // "Limit" defaults to 100 and "Offset" to 0, so {} returns up to the first 100 matches along
    // with the total the repository reports.
    var (items, total) = await repository.QueryFilterAsync(SAL.Schema.Filters.FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<SAL.Schema.Filters.OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, command.Value<bool?>("WithVersion") ?? false, withVersion);
    return JObject.FromObject(new { Result = items, Total = total });
  }

  public async Task<JObject> QueryFilterFirstAsync(JObject command) {
    var withVersion = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
    // The "Default" flag, false when absent, is passed through to the repository with the filter
    // and the optional OrderBy.
    return JObject.FromObject(new { Result = await repository.QueryFilterFirstAsync(SAL.Schema.Filters.FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<SAL.Schema.Filters.OrderBy>(), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, withVersion) });
  }

  public async Task<JObject> QueryFilterSingleAsync(JObject command) {
    var withVersion = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
    // Same as QueryFilterFirstAsync, but no OrderBy is read.
    return JObject.FromObject(new { Result = await repository.QueryFilterSingleAsync(SAL.Schema.Filters.FilterNode.From(command["Filter"]), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, withVersion) });
  }

  public async Task<JObject> ConfigAsync(JObject command) {
    // Returns the model's configuration serialized as JSON; the command's contents are not read.
    return JObject.FromObject(CmdTesterCaseConfig.Value);
  }

}
