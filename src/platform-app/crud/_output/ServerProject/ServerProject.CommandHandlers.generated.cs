/*
 * Exposes six ServerProject CRUD actions as command handlers, registered under names such as
 * ServerProjects.Add. Each handler looks up the ServerProject service through the injected manager
 * on every call, throws ModelNotLoaded when none is loaded, and forwards the command unchanged
 * under a fixed action name. The incoming commandName and context are ignored. Schema queries
 * return that action's command schema from the base class's config and no result schema.
 */
using System.Threading.Tasks;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using CRUD.Core.Syntax.Common;

namespace CRUD.Models.ServerProject;

// Действие: Add
[Command("ServerProjects.Add")]
public class ServerProjectAddCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    /// <summary>
    /// Holding the manager instead of a service means the service is resolved at call time rather
    /// than at construction.
    /// </summary>
    private readonly ICRUDServiceManager _manager;

    /// <summary>
    /// The base class receives ServerProjectConfig.Value, the same config the executor validates
    /// against.
    /// </summary>
    public ServerProjectAddCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // The lookup key is the model name ServerProject, not the route ServerProjects.Add. A null
        // result becomes a SALCommandException with code ModelNotLoaded.
        var service = _manager.GetService("ServerProject") 
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");

        // The action name is fixed here rather than taken from commandName, so the route alone
        // decides which action runs.
        return await service.ExecuteAsync("Add", command);
    }

    /// <summary>
    /// The schema is chosen by the fixed action name, and the commandName argument is not used.
    /// </summary>
    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Add");

    /// <summary>
    /// No result schema is declared for this action.
    /// </summary>
    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

// Действие: AddList
[Command("ServerProjects.AddList")]
public class ServerProjectAddListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerProjectAddListCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ServerProject") 
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");

        // AddList needs a Models array, which the executor reads without a null check.
        return await service.ExecuteAsync("AddList", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "AddList");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

// Действие: Delete
[Command("ServerProjects.Delete")]
public class ServerProjectDeleteCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerProjectDeleteCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ServerProject") 
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");

        // For Delete, the executor reads only Id and answers with an empty object.
        return await service.ExecuteAsync("Delete", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Delete");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

// Действие: DeleteAll
[Command("ServerProjects.DeleteAll")]
public class ServerProjectDeleteAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerProjectDeleteAllCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ServerProject") 
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");

        // The command is forwarded, but the executor's DeleteAll path reads none of its keys.
        return await service.ExecuteAsync("DeleteAll", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "DeleteAll");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

// Действие: DeleteList
[Command("ServerProjects.DeleteList")]
public class ServerProjectDeleteListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerProjectDeleteListCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ServerProject") 
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");

        // Ids must be present in the command, because the executor reads it without a null check.
        return await service.ExecuteAsync("DeleteList", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "DeleteList");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

// Действие: Get
[Command("ServerProjects.Get")]
public class ServerProjectGetCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public ServerProjectGetCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("ServerProject") 
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");

        // Get reads Id plus the optional WithVersion and ReturnProperties from the forwarded
        // command.
        return await service.ExecuteAsync("Get", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Get");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}
