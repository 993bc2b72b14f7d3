/*
 * Exposes AdapterRepositories.DeleteList by forwarding the raw command to the "AdapterRepository"
 * service under the fixed name DeleteList, ignoring commandName and SALContext; the command schema
 * is drawn from the shared config and the result schema is null.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.AdapterRepository
{
    [Command("AdapterRepositories.DeleteList", default(Exposure))]
    public class AdapterRepositoryDeleteListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public AdapterRepositoryDeleteListCommandHandler(ICRUDServiceManager manager) : base(AdapterRepositoryConfig.Value) { _manager = manager; }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // Each call asks the manager for the service again; a null answer raises
            // SALCommandException with code ModelNotLoaded instead of forwarding.
            var service = _manager.GetService("AdapterRepository") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'AdapterRepository' не загружена в рантайме");
            return await service.ExecuteAsync("DeleteList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "DeleteList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}
