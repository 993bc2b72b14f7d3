/*
 * Exposes the ServerOperation CRUD model as nine named commands, one small handler class per
 * operation. Each handler's Handle asks the injected service manager for the service registered
 * under "ServerOperation" and forwards the raw JSON command to it, naming the operation with a
 * string. It returns whatever JSON the service produces. Each constructor hands
 * ServerOperationConfig.Value to the BaseModelValidation base, and GetCommandSchema reads the
 * operation's input schema from that config through CommandSchemas.Of. The handlers keep no state
 * of their own besides the manager reference, so their calls need no particular order.
 */
using CRUD.Core.Syntax.Common;
using CRUD.Core.Implementations;
using CRUD.Core.Implementations.Validation;

using CRUD.Core.Definitions;
using SAL.Abstractions;
using Newtonsoft.Json.Linq;
using SAL.Schema;

namespace CRUD.Models.ServerOperation;
#region ServerOperations Process
/// <summary>
/// In every handler here, the part after "ServerOperations." in the attribute matches the operation
/// string given to ExecuteAsync and to CommandSchemas.Of, so renaming an operation means changing
/// all three places in that class.
/// </summary>
[Command("ServerOperations.Get")]
public class ServerOperationGetCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    /// <summary>
    /// Kept only so each Handle call can look up the model service at call time.
    /// </summary>
    private readonly ICRUDServiceManager _manager;

    /// <summary>
    /// Every handler passes the same ServerOperationConfig.Value, so all nine validate against and
    /// describe schemas from one shared model config.
    /// </summary>
    public ServerOperationGetCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // The lookup runs on every call rather than once in the constructor, so whatever
        // GetService returns at that moment is used; a null result becomes a SALCommandException
        // with code "ModelNotLoaded" instead of a NullReferenceException on the next line.
        var service = _manager.GetService("ServerOperation") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        // The command object is forwarded as received, with no checks of its own here, and the
        // service's result is returned unchanged.
        return await service.ExecuteAsync("Get", command);
    }
    /// <summary>
    /// _config is not declared in this class, so it comes from the base; the schema shown for this
    /// command is the "Get" entry of the model config.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Get");
    /// <summary>
    /// Returns null for every command name; the ! only silences the nullable warning, so callers of
    /// this method receive no result schema.
    /// </summary>
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

[Command("ServerOperations.GetAll")]
public class ServerOperationGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerOperationGetAllCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // Identical to the Get handler except for the operation string "GetAll".
        var service = _manager.GetService("ServerOperation") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        return await service.ExecuteAsync("GetAll", command);
    }
    /// <summary>
    /// Reads the "GetAll" entry, so the schema tracks the config rather than anything in this
    /// class.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetAll");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

[Command("ServerOperations.GetList")]
public class ServerOperationGetListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerOperationGetListCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // Only the operation name "GetList" distinguishes this call; the service decides how it
        // differs from GetAll.
        var service = _manager.GetService("ServerOperation") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        return await service.ExecuteAsync("GetList", command);
    }
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetList");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

[Command("ServerOperations.QueryFilter")]
public class ServerOperationQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerOperationQueryFilterCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ServerOperation") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        // "QueryFilter" is forwarded as is, with the filter carried inside the raw command JSON
        // rather than built here.
        return await service.ExecuteAsync("QueryFilter", command);
    }
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilter");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

[Command("ServerOperations.QueryFilterFirst")]
public class ServerOperationQueryFilterFirstCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerOperationQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ServerOperation") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        // The First and Single variants below share this exact path and differ only in the
        // operation string the service receives.
        return await service.ExecuteAsync("QueryFilterFirst", command);
    }
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterFirst");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

[Command("ServerOperations.QueryFilterSingle")]
public class ServerOperationQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerOperationQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ServerOperation") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        // Any failure for zero or several matches would come from the service, since nothing here
        // inspects the result.
        return await service.ExecuteAsync("QueryFilterSingle", command);
    }
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterSingle");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

[Command("ServerOperations.Update")]
public class ServerOperationUpdateCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerOperationUpdateCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ServerOperation") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        // Update goes through the same lookup and forwarding as the read commands, and the service
        // alone applies any change.
        return await service.ExecuteAsync("Update", command);
    }
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Update");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

[Command("ServerOperations.UpdateList")]
public class ServerOperationUpdateListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerOperationUpdateListCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ServerOperation") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        // "UpdateList" hands the whole command to the service in one call, and this handler does
        // no per-item looping.
        return await service.ExecuteAsync("UpdateList", command);
    }
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "UpdateList");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

[Command("ServerOperations.Config")]
public class ServerOperationConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerOperationConfigCommandHandler(ICRUDServiceManager manager) : base(ServerOperationConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // Even the "Config" request is routed through the loaded service, so it also fails with
        // "ModelNotLoaded" when the model service is absent.
        var service = _manager.GetService("ServerOperation") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
        return await service.ExecuteAsync("Config", command);
    }
    /// <summary>
    /// The schema for Config is read from the same shared config, under the "Config" entry.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Config");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}
#endregion
