/*
 * Exposes AdapterImageBuilds.Config by forwarding the raw command, always under the name Config,
 * to the service the CRUD manager has loaded as AdapterImageBuild. Validation and the command
 * schema use AdapterImageBuildConfig.Value, and no result schema is given.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;

using Newtonsoft.Json.Linq;

using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.AdapterImageBuild;

[Command("AdapterImageBuilds.Config", Exposure.Both)]
public class AdapterImageBuildConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public AdapterImageBuildConfigCommandHandler(ICRUDServiceManager manager) : base(AdapterImageBuildConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // When no AdapterImageBuild service is loaded, this throws SALCommandException with code
        // ModelNotLoaded; commandName and context do not affect the call.
        return await (_manager.GetService("AdapterImageBuild") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'AdapterImageBuild' не загружена в рантайме")).ExecuteAsync("Config", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Config");

    public PropertyConfig[] GetResultSchema(string commandName) => null;
}
