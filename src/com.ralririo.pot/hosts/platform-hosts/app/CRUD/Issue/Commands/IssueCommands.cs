/*
 * Exposes each operation of the Issue CRUD model as an externally exposed command, with one
 * handler class per operation. Every handler gets a service manager through its primary
 * constructor and, in Handle, looks up the service registered as "Issue" and passes the raw JSON
 * command to its ExecuteAsync under a fixed operation name, returning the service's JObject as is.
 * For the command schema, each handler reads the model configuration handed to the base class for
 * the same operation name, and the result schema is null. The handlers share no state with one
 * another, so the order of calls does not matter.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.Issue;

/// <summary>
/// Массовое удаление: задачи по фильтру (Issues.DeleteAll).
/// </summary>
[Command("Issues.DeleteAll", Exposure.External)]
public class IssueDeleteAllCommandHandler(ICRUDServiceManager manager) : BaseModelValidation(IssueConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    /// <summary>
    /// Only the manager is kept, not the resolved service, so Handle looks up "Issue" again on
    /// every call and sees a model loaded after this handler was built.
    /// </summary>
    private readonly ICRUDServiceManager _manager = manager;

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // If the "Issue" service is missing, the result is a SALCommandException with code
        // "ModelNotLoaded" before anything runs; otherwise the command is forwarded as received.
        return await (_manager.GetService("Issue") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Issue' не загружена в рантайме"))
            .ExecuteAsync("DeleteAll", command);
    }

    /// <summary>
    /// Builds the schema from the configuration given to the base class (IssueConfig.Value) for
    /// "DeleteAll", the same operation name Handle passes to ExecuteAsync.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "DeleteAll");
    /// <summary>
    /// Returns null, so no result schema is described for this command.
    /// </summary>
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

/// <summary>
/// Пакетное удаление задач.
/// </summary>
[Command("Issues.DeleteList", Exposure.External)]
public class IssueDeleteListCommandHandler(ICRUDServiceManager manager) : BaseModelValidation(IssueConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager = manager;

    /// <summary>
    /// commandName and context are ignored; the string below alone fixes the operation, so the
    /// class that the command name maps to decides routing.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // For "Issues.DeleteList" the call becomes ExecuteAsync("DeleteList", command); any
        // payload checks happen in the service, not here.
        return await (_manager.GetService("Issue") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Issue' не загружена в рантайме"))
            .ExecuteAsync("DeleteList", command);
    }

    /// <summary>
    /// Keep this name equal to the one in Handle, or the advertised input schema would describe a
    /// different operation from the one executed.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "DeleteList");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

/// <summary>
/// Получение задачи.
/// </summary>
[Command("Issues.Get", Exposure.External)]
public class IssueGetCommandHandler(ICRUDServiceManager manager) : BaseModelValidation(IssueConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager = manager;

    /// <summary>
    /// A null from GetService is the only case turned into an error here; everything else is left
    /// to the service.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        return await (_manager.GetService("Issue") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Issue' не загружена в рантайме"))
            .ExecuteAsync("Get", command);
    }

    /// <summary>
    /// Describes the input of "Get" from the same Issue configuration that the base class was built
    /// with.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Get");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

/// <summary>
/// Выбор: все задачи.
/// </summary>
[Command("Issues.GetAll", Exposure.External)]
public class IssueGetAllCommandHandler(ICRUDServiceManager manager) : BaseModelValidation(IssueConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager = manager;

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // Nothing here catches exceptions, so anything thrown by ExecuteAsync reaches the caller
        // unchanged.
        return await (_manager.GetService("Issue") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Issue' не загружена в рантайме"))
            .ExecuteAsync("GetAll", command);
    }

    /// <summary>
    /// The schema is rebuilt on each call from the stored configuration; no result is cached in
    /// this class.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetAll");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

/// <summary>
/// Запрос списка задач.
/// </summary>
[Command("Issues.GetList", Exposure.External)]
public class IssueGetListCommandHandler(ICRUDServiceManager manager) : BaseModelValidation(IssueConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager = manager;

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // The awaited JObject is returned directly, so the response shape for "GetList" is set
        // entirely by the service.
        return await (_manager.GetService("Issue") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Issue' не загружена в рантайме"))
            .ExecuteAsync("GetList", command);
    }

    /// <summary>
    /// Uses the same operation key as Handle, here "GetList".
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetList");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

/// <summary>
/// Сложный запрос: задачи по фильтрам.
/// </summary>
[Command("Issues.QueryFilter", Exposure.External)]
public class IssueQueryFilterCommandHandler(ICRUDServiceManager manager) : BaseModelValidation(IssueConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager = manager;

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // Filters are carried inside the command object; this handler does not read or change them
        // before "QueryFilter" runs.
        return await (_manager.GetService("Issue") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Issue' не загружена в рантайме"))
            .ExecuteAsync("QueryFilter", command);
    }

    /// <summary>
    /// Schema for "QueryFilter", taken from the Issue configuration held by the base class.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilter");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

/// <summary>
/// Сложный запрос: первая задача по фильтрам.
/// </summary>
[Command("Issues.QueryFilterFirst", Exposure.External)]
public class IssueQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : BaseModelValidation(IssueConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager = manager;

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // Behaviour on zero matches for "QueryFilterFirst" is decided by the service; this handler
        // just returns whatever JObject it gets.
        return await (_manager.GetService("Issue") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Issue' не загружена в рантайме"))
            .ExecuteAsync("QueryFilterFirst", command);
    }

    /// <summary>
    /// Schema lookup for "QueryFilterFirst", which must match the operation string in Handle.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterFirst");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

/// <summary>
/// Сложный запрос: единственная задача по фильтрам.
/// </summary>
[Command("Issues.QueryFilterSingle", Exposure.External)]
public class IssueQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : BaseModelValidation(IssueConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager = manager;

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // For "QueryFilterSingle", the service alone decides what happens on zero or several
        // matches; any exception it raises is not caught here.
        return await (_manager.GetService("Issue") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Issue' не загружена в рантайме"))
            .ExecuteAsync("QueryFilterSingle", command);
    }

    /// <summary>
    /// Schema lookup keyed by "QueryFilterSingle" in the Issue configuration.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterSingle");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

/// <summary>
/// Обновление задачи.
/// </summary>
[Command("Issues.Update", Exposure.External)]
public class IssueUpdateCommandHandler(ICRUDServiceManager manager) : BaseModelValidation(IssueConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager = manager;

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // For "Issues.Update" the service receives ExecuteAsync("Update", command) with the
        // command object as sent by the caller.
        return await (_manager.GetService("Issue") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Issue' не загружена в рантайме"))
            .ExecuteAsync("Update", command);
    }

    /// <summary>
    /// Input schema for "Update", from the same configuration used by every handler in this group.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Update");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

/// <summary>
/// Обновление списка: пакетное обновление задач.
/// </summary>
[Command("Issues.UpdateList", Exposure.External)]
public class IssueUpdateListCommandHandler(ICRUDServiceManager manager) : BaseModelValidation(IssueConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager = manager;

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // Batch updates go through the one call below, so any splitting of the batch happens
        // inside the service.
        return await (_manager.GetService("Issue") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Issue' не загружена в рантайме"))
            .ExecuteAsync("UpdateList", command);
    }

    /// <summary>
    /// Schema lookup keyed by "UpdateList".
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "UpdateList");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}

/// <summary>
/// Конфигурация модели.
/// </summary>
[Command("Issues.Config", Exposure.External)]
public class IssueConfigCommandHandler(ICRUDServiceManager manager) : BaseModelValidation(IssueConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager = manager;

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // Even the configuration request goes through the runtime "Issue" service, so it fails
        // with "ModelNotLoaded" when that model is absent.
        return await (_manager.GetService("Issue") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Issue' не загружена в рантайме"))
            .ExecuteAsync("Config", command);
    }

    /// <summary>
    /// Schema for the "Config" operation, built the same way as for the data operations.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Config");
    public PropertyConfig[] GetResultSchema(string commandName) => null!;
}
