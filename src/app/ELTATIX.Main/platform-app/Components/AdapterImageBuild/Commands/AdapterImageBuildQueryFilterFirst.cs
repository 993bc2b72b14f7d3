/*
 * Exposes AdapterImageBuilds.QueryFilterFirst by forwarding the raw command, always under the name
 * QueryFilterFirst, to the service the CRUD manager has loaded as AdapterImageBuild. The command
 * schema is the QueryFilterFirst entry of AdapterImageBuildConfig.Value, and the result schema is
 * null.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;

using Newtonsoft.Json.Linq;

using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.AdapterImageBuild;

[Command("AdapterImageBuilds.QueryFilterFirst", Exposure.Both)]
public class AdapterImageBuildQueryFilterFirstCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public AdapterImageBuildQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(AdapterImageBuildConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // A missing AdapterImageBuild service raises SALCommandException with code ModelNotLoaded;
        // commandName and context are not used to pick the operation.
        return await (_manager.GetService("AdapterImageBuild") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'AdapterImageBuild' не загружена в рантайме")).ExecuteAsync("QueryFilterFirst", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterFirst");

    public PropertyConfig[] GetResultSchema(string commandName) => null;
}
