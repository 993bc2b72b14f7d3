/*
 * Exposes ten commands over the ReleaseInstall CRUD model, one handler class per command, and the
 * classes differ only in the command name on their attribute and the operation string they
 * forward. Each Handle call looks up the "ReleaseInstall" service in the injected
 * ICRUDServiceManager at call time. If the manager returns null, it throws a ModelNotLoaded
 * SALCommandException. Otherwise it passes the incoming JObject unchanged to ExecuteAsync under
 * the operation name and returns the service's JObject. Schema requests hand the model
 * configuration given to BaseModelValidation to CommandSchemas.Of for that same operation, and
 * every result schema is null.
 */
using System.Threading.Tasks;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using SAL.Abstractions;
using SAL.Schema;
using Newtonsoft.Json.Linq;

namespace CRUD.Models.ReleaseInstall;

/// <summary>
/// The attribute's suffix after "ReleaseInstalls." matches the operation string passed to
/// ExecuteAsync and to CommandSchemas.Of below, so a rename has to change all three together.
/// </summary>
[Command("ReleaseInstalls.DeleteList")]
public class ReleaseInstallDeleteListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    /// <summary>
    /// This is the only per-instance state. The service itself is not cached here, so each call
    /// sees whatever model the manager holds at that moment.
    /// </summary>
    private readonly ICRUDServiceManager _manager;

    /// <summary>
    /// ReleaseInstallConfig.Value goes to the base class, which is where the inherited _config read
    /// by GetCommandSchema comes from.
    /// </summary>
    public ReleaseInstallDeleteListCommandHandler(ICRUDServiceManager manager) : base(ReleaseInstallConfig.Value)
    {
        _manager = manager;
    }

    /// <summary>
    /// The command name and context do not steer the call, because the operation is fixed by this
    /// class. The command object reaches the service as received, with no checks made here.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // A null from GetService becomes a SALCommandException with the code "ModelNotLoaded" and
        // a message naming the model, so callers get a command error instead of a null
        // dereference.
        var service = _manager.GetService("ReleaseInstall") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ReleaseInstall' не загружена в рантайме");
        // Whatever ExecuteAsync returns, or throws, goes straight back to the caller of Handle
        // without wrapping.
        return await service.ExecuteAsync("DeleteList", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        // The field list comes from the same configuration object the base class received,
        // filtered by CommandSchemas.Of for the "DeleteList" operation.
        return CommandSchemas.Of(_config, "DeleteList");
    }

    /// <summary>
    /// No result schema is declared for any command name passed in.
    /// </summary>
    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

/// <summary>
/// Same pattern as the DeleteList handler, bound to "ReleaseInstalls.Get" and forwarding the "Get"
/// operation.
/// </summary>
[Command("ReleaseInstalls.Get")]
public class ReleaseInstallGetCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ReleaseInstallGetCommandHandler(ICRUDServiceManager manager) : base(ReleaseInstallConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ReleaseInstall") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ReleaseInstall' не загружена в рантайме");
        // The "Get" operation receives the whole command object. Whatever key fields it needs must
        // already be present in that object.
        return await service.ExecuteAsync("Get", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        return CommandSchemas.Of(_config, "Get");
    }

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

/// <summary>
/// Forwards "GetAll" to the ReleaseInstall service using the shared lookup and null check.
/// </summary>
[Command("ReleaseInstalls.GetAll")]
public class ReleaseInstallGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ReleaseInstallGetAllCommandHandler(ICRUDServiceManager manager) : base(ReleaseInstallConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ReleaseInstall") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ReleaseInstall' не загружена в рантайме");
        return await service.ExecuteAsync("GetAll", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        return CommandSchemas.Of(_config, "GetAll");
    }

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

/// <summary>
/// Forwards "GetList". Its input schema comes from the "GetList" entry of the same model
/// configuration.
/// </summary>
[Command("ReleaseInstalls.GetList")]
public class ReleaseInstallGetListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ReleaseInstallGetListCommandHandler(ICRUDServiceManager manager) : base(ReleaseInstallConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ReleaseInstall") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ReleaseInstall' не загружена в рантайме");
        return await service.ExecuteAsync("GetList", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        return CommandSchemas.Of(_config, "GetList");
    }

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

/// <summary>
/// Forwards "QueryFilter" and returns the service's JObject as is.
/// </summary>
[Command("ReleaseInstalls.QueryFilter")]
public class ReleaseInstallQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ReleaseInstallQueryFilterCommandHandler(ICRUDServiceManager manager) : base(ReleaseInstallConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ReleaseInstall") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ReleaseInstall' не загружена в рантайме");
        // Filter interpretation belongs to the service, so the command object is passed through
        // here without inspection.
        return await service.ExecuteAsync("QueryFilter", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        return CommandSchemas.Of(_config, "QueryFilter");
    }

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

/// <summary>
/// Forwards "QueryFilterFirst", with the input schema taken from the matching configuration entry.
/// </summary>
[Command("ReleaseInstalls.QueryFilterFirst")]
public class ReleaseInstallQueryFilterFirstCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ReleaseInstallQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(ReleaseInstallConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ReleaseInstall") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ReleaseInstall' не загружена в рантайме");
        return await service.ExecuteAsync("QueryFilterFirst", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        return CommandSchemas.Of(_config, "QueryFilterFirst");
    }

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

/// <summary>
/// Forwards "QueryFilterSingle". How zero or several matches are handled depends on the service's
/// "QueryFilterSingle" operation.
/// </summary>
[Command("ReleaseInstalls.QueryFilterSingle")]
public class ReleaseInstallQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ReleaseInstallQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(ReleaseInstallConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ReleaseInstall") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ReleaseInstall' не загружена в рантайме");
        return await service.ExecuteAsync("QueryFilterSingle", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        return CommandSchemas.Of(_config, "QueryFilterSingle");
    }

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

/// <summary>
/// Forwards "Update" to the ReleaseInstall service.
/// </summary>
[Command("ReleaseInstalls.Update")]
public class ReleaseInstallUpdateCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ReleaseInstallUpdateCommandHandler(ICRUDServiceManager manager) : base(ReleaseInstallConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ReleaseInstall") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ReleaseInstall' не загружена в рантайме");
        // Any exception from the update propagates unchanged out of Handle.
        return await service.ExecuteAsync("Update", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        return CommandSchemas.Of(_config, "Update");
    }

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

/// <summary>
/// Forwards "UpdateList", the list form of the Update handler above.
/// </summary>
[Command("ReleaseInstalls.UpdateList")]
public class ReleaseInstallUpdateListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ReleaseInstallUpdateListCommandHandler(ICRUDServiceManager manager) : base(ReleaseInstallConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ReleaseInstall") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ReleaseInstall' не загружена в рантайме");
        return await service.ExecuteAsync("UpdateList", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        return CommandSchemas.Of(_config, "UpdateList");
    }

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

/// <summary>
/// Forwards "Config" through the same pipeline as the data commands: service lookup, null check,
/// then ExecuteAsync.
/// </summary>
[Command("ReleaseInstalls.Config")]
public class ReleaseInstallConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ReleaseInstallConfigCommandHandler(ICRUDServiceManager manager) : base(ReleaseInstallConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ReleaseInstall") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ReleaseInstall' не загружена в рантайме");
        // The operation string "Config" is also the key this handler uses to ask CommandSchemas.Of
        // for its input fields.
        return await service.ExecuteAsync("Config", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        // It reads the inherited _config for the "Config" entry, as every other handler here does
        // for its own operation.
        return CommandSchemas.Of(_config, "Config");
    }

    /// <summary>
    /// Like the other nine handlers, it returns null for any command name.
    /// </summary>
    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}
