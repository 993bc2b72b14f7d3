/*
 * Sends the internal command Artifacts.QueryFilterSingle to the QueryFilterSingle action of the
 * Artifact CRUD service and returns its JSON reply as is. The input schema is read from the
 * QueryFilterSingle entry of the inherited _config.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.Artifact
{
    [Command("Artifacts.QueryFilterSingle", Exposure.Internal)]
    public class ArtifactQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : BaseModelValidation(ArtifactConfig.Value), IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager = manager;

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // If the Artifact model is not loaded, ModelNotLoaded is thrown and nothing reaches
            // the service.
            var crudService = _manager.GetService("Artifact")
                ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'Artifact' не загружена в рантайме");

            return await crudService.ExecuteAsync("QueryFilterSingle", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterSingle");
        /// <summary>
        /// Returns null because no result schema is declared.
        /// </summary>
        public PropertyConfig[]? GetResultSchema(string commandName) => null;
    }
}
