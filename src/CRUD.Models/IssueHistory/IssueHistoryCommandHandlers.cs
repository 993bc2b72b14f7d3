/*
 * Declares one command handler per routed IssueHistory action, each bound by its Command attribute
 * to a name of the form "IssueHistory.<Action>". On every Handle call, the "IssueHistory" executor
 * is looked up from the service manager, and ModelNotLoaded is thrown if none is returned. The raw
 * command is then forwarded with a fixed action name, ignoring the incoming commandName and
 * context. Each handler also exposes its action's input schema from the shared model config and
 * reports no result schema. The five classes differ only in that action string.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.IssueHistory;

/// <summary>
/// Handles "IssueHistory.Add" by forwarding to the executor's Add case.
/// </summary>
[Command("IssueHistory.Add")]
public class IssueHistoryAddCommandHandler
    : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    /// <summary>
    /// The base constructor stores IssueHistoryConfig.Value, which GetCommandSchema reads back
    /// through _config.
    /// </summary>
    public IssueHistoryAddCommandHandler(ICRUDServiceManager manager)
        : base(IssueHistoryConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(
        string commandName,
        JObject command,
        SALContext context)
    {
        // The executor is resolved on each call rather than cached in a field.
        var executor = _manager.GetService("IssueHistory")
            ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'IssueHistory' не загружена в рантайме");

        // The action name is fixed, so the executor validates and dispatches "Add" whatever
        // commandName was received.
        return await executor.ExecuteAsync("Add", command);
    }

    /// <summary>
    /// The schema is built from the shared model config for the "Add" action only, whatever
    /// commandName is passed in.
    /// </summary>
    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Add");

    /// <summary>
    /// Returning null means no result shape is declared for this command.
    /// </summary>
    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

[Command("IssueHistory.AddList")]
public class IssueHistoryAddListCommandHandler
    : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public IssueHistoryAddListCommandHandler(ICRUDServiceManager manager)
        : base(IssueHistoryConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(
        string commandName,
        JObject command,
        SALContext context)
    {
        var executor = _manager.GetService("IssueHistory")
            ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'IssueHistory' не загружена в рантайме");

        // Forwards as "AddList", so the command must carry a "Models" array.
        return await executor.ExecuteAsync("AddList", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "AddList");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

[Command("IssueHistory.Get")]
public class IssueHistoryGetCommandHandler
    : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public IssueHistoryGetCommandHandler(ICRUDServiceManager manager)
        : base(IssueHistoryConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(
        string commandName,
        JObject command,
        SALContext context)
    {
        var executor = _manager.GetService("IssueHistory")
            ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'IssueHistory' не загружена в рантайме");

        // Forwards as "Get", which reads "Id" and the optional WithVersion flag.
        return await executor.ExecuteAsync("Get", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Get");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

[Command("IssueHistory.QueryFilter")]
public class IssueHistoryQueryFilterCommandHandler
    : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public IssueHistoryQueryFilterCommandHandler(ICRUDServiceManager manager)
        : base(IssueHistoryConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(
        string commandName,
        JObject command,
        SALContext context)
    {
        var executor = _manager.GetService("IssueHistory")
            ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'IssueHistory' не загружена в рантайме");

        // Forwards as "QueryFilter", where paging defaults to 100 rows from offset 0.
        return await executor.ExecuteAsync("QueryFilter", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilter");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

[Command("IssueHistory.Config")]
public class IssueHistoryConfigCommandHandler
    : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public IssueHistoryConfigCommandHandler(ICRUDServiceManager manager)
        : base(IssueHistoryConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(
        string commandName,
        JObject command,
        SALContext context)
    {
        // Even Config needs the model loaded, although the executor's ConfigAsync only returns the
        // static config.
        var executor = _manager.GetService("IssueHistory")
            ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'IssueHistory' не загружена в рантайме");

        return await executor.ExecuteAsync("Config", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Config");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}
