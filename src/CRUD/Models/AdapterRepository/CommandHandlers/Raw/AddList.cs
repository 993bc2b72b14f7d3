/*
 * Exposes AdapterRepositories.AddList by passing the raw command to the "AdapterRepository"
 * service under the fixed name AddList; the commandName argument and SALContext are not used, the
 * command schema comes from the shared config, and the result schema is null.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.AdapterRepository
{
    [Command("AdapterRepositories.AddList", default(Exposure))]
    public class AdapterRepositoryAddListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public AdapterRepositoryAddListCommandHandler(ICRUDServiceManager manager) : base(AdapterRepositoryConfig.Value) { _manager = manager; }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The lookup runs on every call; when the manager returns null, SALCommandException
            // with code ModelNotLoaded is raised.
            var service = _manager.GetService("AdapterRepository") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'AdapterRepository' не загружена в рантайме");
            return await service.ExecuteAsync("AddList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "AddList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}
