/*
 * Exposes AdapterImages.AddList by forwarding the raw command, always under the name AddList, to
 * the service the CRUD manager has loaded as AdapterImage. The command schema is the AddList entry
 * of the AdapterImage config, and the result schema is null.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;

using Newtonsoft.Json.Linq;

using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.AdapterImage;

[Command("AdapterImages.AddList", Exposure.Both)]
public class AdapterImageAddListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public AdapterImageAddListCommandHandler(ICRUDServiceManager manager) : base(AdapterImageConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // When no AdapterImage service is loaded, this throws SALCommandException with code
        // ModelNotLoaded; commandName and context are not consulted.
        return await (_manager.GetService("AdapterImage") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'AdapterImage' не загружена в рантайме")).ExecuteAsync("AddList", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "AddList");

    public PropertyConfig[] GetResultSchema(string commandName) => null;
}
