/*
 * Registers one raw command handler for each CmdTesterCase operation, named
 * "CmdTesterCases.<Operation>" and covering Add, Get, GetAll, GetList and QueryFilter. Each
 * handler looks up the "CmdTesterCase" service from the injected manager at call time and forwards
 * the command to its ExecuteAsync with a fixed operation name, so that executor does the actual
 * work. GetCommandSchema builds the input schema for the same operation name from
 * CmdTesterCaseConfig.Value, the config passed to the base class.
 */
using System.Threading.Tasks;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using System;
using CRUD.Core.Syntax.Common;

namespace CRUD.Models.CmdTesterCase;

/// <summary>
/// The attribute's name maps the external command "CmdTesterCases.Add" to the executor's "Add"
/// operation.
/// </summary>
[Command("CmdTesterCases.Add")]
public class CmdTesterCaseAddCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider {
  private readonly ICRUDServiceManager _manager;

  public CmdTesterCaseAddCommandHandler(ICRUDServiceManager manager) : base(CmdTesterCaseConfig.Value) {
    _manager = manager;
  }

  /// <summary>
  /// The incoming commandName is not used; "Add" is always sent. If no "CmdTesterCase" service is
  /// loaded, SALCommandException "ModelNotLoaded" is thrown before anything runs.
  /// </summary>
  public async Task<JObject> Handle(string commandName, JObject command, SALContext context) {
    return await (_manager.GetService("CmdTesterCase") ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'CmdTesterCase' не загружена в рантайме")).ExecuteAsync("Add", command);
  }

  /// <summary>
  /// The schema comes from the base class's _config for "Add", the same configuration ExecuteAsync
  /// validates against.
  /// </summary>
  public PropertyConfig[] GetCommandSchema(string commandName) {
    return CommandSchemas.Of(_config, "Add");
  }

  public PropertyConfig[] GetResultSchema(string commandName) {
    return null!;
  }
}

[Command("CmdTesterCases.Get")]
public class CmdTesterCaseGetCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider {
  private readonly ICRUDServiceManager _manager;

  public CmdTesterCaseGetCommandHandler(ICRUDServiceManager manager) : base(CmdTesterCaseConfig.Value) {
    _manager = manager;
  }

  /// <summary>
  /// The lookup happens on every call, so a service loaded after this handler was built is still
  /// found.
  /// </summary>
  public async Task<JObject> Handle(string commandName, JObject command, SALContext context) {
    return await (_manager.GetService("CmdTesterCase") ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'CmdTesterCase' не загружена в рантайме")).ExecuteAsync("Get", command);
  }

  public PropertyConfig[] GetCommandSchema(string commandName) {
    return CommandSchemas.Of(_config, "Get");
  }

  public PropertyConfig[] GetResultSchema(string commandName) {
    return null!;
  }
}

[Command("CmdTesterCases.GetAll")]
public class CmdTesterCaseGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider {
  private readonly ICRUDServiceManager _manager;

  public CmdTesterCaseGetAllCommandHandler(ICRUDServiceManager manager) : base(CmdTesterCaseConfig.Value) {
    _manager = manager;
  }

  /// <summary>
  /// Forwards to "GetAll", where a "Limit" field picks which repository overload runs.
  /// </summary>
  public async Task<JObject> Handle(string commandName, JObject command, SALContext context) {
    return await (_manager.GetService("CmdTesterCase") ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'CmdTesterCase' не загружена в рантайме")).ExecuteAsync("GetAll", command);
  }

  public PropertyConfig[] GetCommandSchema(string commandName) {
    return CommandSchemas.Of(_config, "GetAll");
  }

  public PropertyConfig[] GetResultSchema(string commandName) {
    return null!;
  }
}

[Command("CmdTesterCases.GetList")]
public class CmdTesterCaseGetListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider {
  private readonly ICRUDServiceManager _manager;

  public CmdTesterCaseGetListCommandHandler(ICRUDServiceManager manager) : base(CmdTesterCaseConfig.Value) {
    _manager = manager;
  }

  /// <summary>
  /// Forwards to "GetList", which requires an "Ids" array.
  /// </summary>
  public async Task<JObject> Handle(string commandName, JObject command, SALContext context) {
    return await (_manager.GetService("CmdTesterCase") ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'CmdTesterCase' не загружена в рантайме")).ExecuteAsync("GetList", command);
  }

  public PropertyConfig[] GetCommandSchema(string commandName) {
    return CommandSchemas.Of(_config, "GetList");
  }

  public PropertyConfig[] GetResultSchema(string commandName) {
    return null!;
  }
}

[Command("CmdTesterCases.QueryFilter")]
public class CmdTesterCaseQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider {
  private readonly ICRUDServiceManager _manager;

  public CmdTesterCaseQueryFilterCommandHandler(ICRUDServiceManager manager) : base(CmdTesterCaseConfig.Value) {
    _manager = manager;
  }

  /// <summary>
  /// Forwards to "QueryFilter", which pages with Limit 100 and Offset 0 when those fields are
  /// absent.
  /// </summary>
  public async Task<JObject> Handle(string commandName, JObject command, SALContext context) {
    return await (_manager.GetService("CmdTesterCase") ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'CmdTesterCase' не загружена в рантайме")).ExecuteAsync("QueryFilter", command);
  }

  /// <summary>
  /// Built the same way as the other handlers' schemas, keyed by "QueryFilter".
  /// </summary>
  public PropertyConfig[] GetCommandSchema(string commandName) {
    return CommandSchemas.Of(_config, "QueryFilter");
  }

  public PropertyConfig[] GetResultSchema(string commandName) {
    return null!;
  }
}
