/*
 * Exposes five CmdTesterCase actions (QueryFilterFirst, QueryFilterSingle, Update, Delete and
 * Config) as named commands through the Command attribute. Each handler resolves the
 * "CmdTesterCase" CRUD service from the manager on every call and throws ModelNotLoaded when the
 * service is absent. It then forwards the unchanged command JObject under a fixed action name.
 * Command schemas come from CommandSchemas.Of using the base class's _config, which is built from
 * CmdTesterCaseConfig.Value, together with the same action name.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using CRUD.Core.Syntax.Common;

namespace CRUD.Models.CmdTesterCase;

/// <summary>
/// The attribute name carries the plural "CmdTesterCases." prefix, while the service lookup and
/// action use the singular model name.
/// </summary>
[Command("CmdTesterCases.QueryFilterFirst")]
public class CmdTesterCaseQueryFilterFirstCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    /// <summary>
    /// The manager is kept instead of a service so that lookup happens at call time, not at
    /// construction.
    /// </summary>
    private readonly ICRUDServiceManager _manager;

    public CmdTesterCaseQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(CmdTesterCaseConfig.Value)
    {
        _manager = manager;
    }

    /// <summary>
    /// The commandName and context parameters are not used. The action string is hard-coded, so
    /// this handler reaches only the service's QueryFilterFirst path and its defaults.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var svc = _manager.GetService("CmdTesterCase")
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'CmdTesterCase' не загружена в рантайме");
        return await svc.ExecuteAsync("QueryFilterFirst", command);
    }

    /// <summary>
    /// The schema is derived from the model configuration for the given action, not from the
    /// commandName argument.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "QueryFilterFirst");

    public PropertyConfig[] GetResultSchema(string commandName)
        => null!;
}

[Command("CmdTesterCases.QueryFilterSingle")]
public class CmdTesterCaseQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public CmdTesterCaseQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(CmdTesterCaseConfig.Value)
    {
        _manager = manager;
    }

    /// <summary>
    /// Forwards the command unchanged to the Single query. Filter and Default reach the executor as
    /// they arrive.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var svc = _manager.GetService("CmdTesterCase")
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'CmdTesterCase' не загружена в рантайме");
        return await svc.ExecuteAsync("QueryFilterSingle", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "QueryFilterSingle");

    public PropertyConfig[] GetResultSchema(string commandName)
        => null!;
}

[Command("CmdTesterCases.Update")]
public class CmdTesterCaseUpdateCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public CmdTesterCaseUpdateCommandHandler(ICRUDServiceManager manager) : base(CmdTesterCaseConfig.Value)
    {
        _manager = manager;
    }

    /// <summary>
    /// The command must carry the record under Model, with Id inside it. Increment, Filter and
    /// ExpectedVersion pass through without checks here.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var svc = _manager.GetService("CmdTesterCase")
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'CmdTesterCase' не загружена в рантайме");
        return await svc.ExecuteAsync("Update", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "Update");

    public PropertyConfig[] GetResultSchema(string commandName)
        => null!;
}

[Command("CmdTesterCases.Delete")]
public class CmdTesterCaseDeleteCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public CmdTesterCaseDeleteCommandHandler(ICRUDServiceManager manager) : base(CmdTesterCaseConfig.Value)
    {
        _manager = manager;
    }

    /// <summary>
    /// Forwards only for a single Id; the executor's Delete path reads Id and returns an empty
    /// object.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var svc = _manager.GetService("CmdTesterCase")
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'CmdTesterCase' не загружена в рантайме");
        return await svc.ExecuteAsync("Delete", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "Delete");

    public PropertyConfig[] GetResultSchema(string commandName)
        => null!;
}

[Command("CmdTesterCases.Config")]
public class CmdTesterCaseConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public CmdTesterCaseConfigCommandHandler(ICRUDServiceManager manager) : base(CmdTesterCaseConfig.Value)
    {
        _manager = manager;
    }

    /// <summary>
    /// The service is still resolved even though the executor's Config path ignores the command, so
    /// this throws ModelNotLoaded when the model is absent.
    /// </summary>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var svc = _manager.GetService("CmdTesterCase")
            ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'CmdTesterCase' не загружена в рантайме");
        return await svc.ExecuteAsync("Config", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "Config");

    public PropertyConfig[] GetResultSchema(string commandName)
        => null!;
}
