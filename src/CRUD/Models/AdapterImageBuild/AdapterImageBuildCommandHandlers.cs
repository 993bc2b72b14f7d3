/*
 * Exposes four AdapterImageBuild actions as named commands: Add, Get, Update and QueryFilter. Each
 * handler is registered under its AdapterImageBuilds.* name and looks up the "AdapterImageBuild"
 * service through the manager on every call. It then forwards the raw command under a fixed action
 * name that matches a case in the executor's switch. Input schemas come from the inherited model
 * config, and no result schema is given.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.AdapterImageBuild;

/// <summary>
/// The _config used by GetCommandSchema is inherited from BaseModelValidation.
/// </summary>
[Command("AdapterImageBuilds.Add")]
public class AdapterImageBuildAddCommandHandler(ICRUDServiceManager manager)
    : BaseModelValidation(AdapterImageBuildConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
    {
        // The service is resolved on each call rather than kept in a field. When GetService
        // returns null, the handler throws ModelNotLoaded instead of dereferencing null.
        var service = manager.GetService("AdapterImageBuild") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'AdapterImageBuild' не загружена в рантайме");
        // The action is fixed to Add, and commandName and context go unused.
        return await service.ExecuteAsync("Add", command);
    }
    
    /// <summary>
    /// The schema is built for the Add action, whatever commandName is passed.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "Add");
    /// <summary>
    /// Null is returned for every command name.
    /// </summary>
    public PropertyConfig[] GetResultSchema(string commandName)
        => null;
}

[Command("AdapterImageBuilds.Get")]
public class AdapterImageBuildGetCommandHandler(ICRUDServiceManager manager)
    : BaseModelValidation(AdapterImageBuildConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
    {
        var service = manager.GetService("AdapterImageBuild") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'AdapterImageBuild' не загружена в рантайме");
        // Follows the same lookup-and-forward pattern as the Add handler, with the action fixed to
        // Get.
        return await service.ExecuteAsync("Get", command);
    }
    
    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "Get");
    public PropertyConfig[] GetResultSchema(string commandName)
        => null;
}

[Command("AdapterImageBuilds.Update")]
public class AdapterImageBuildUpdateCommandHandler(ICRUDServiceManager manager)
    : BaseModelValidation(AdapterImageBuildConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
    {
        var service = manager.GetService("AdapterImageBuild") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'AdapterImageBuild' не загружена в рантайме");
        // Forwards under the fixed action name Update.
        return await service.ExecuteAsync("Update", command);
    }
    
    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "Update");
    public PropertyConfig[] GetResultSchema(string commandName)
        => null;
}

[Command("AdapterImageBuilds.QueryFilter")]
public class AdapterImageBuildQueryFilterCommandHandler(ICRUDServiceManager manager)
    : BaseModelValidation(AdapterImageBuildConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
    {
        var service = manager.GetService("AdapterImageBuild") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'AdapterImageBuild' не загружена в рантайме");
        // Forwards under the fixed action name QueryFilter.
        return await service.ExecuteAsync("QueryFilter", command);
    }
    
    /// <summary>
    /// The QueryFilter input schema comes from the same inherited config.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "QueryFilter");
    public PropertyConfig[] GetResultSchema(string commandName)
        => null;
}
