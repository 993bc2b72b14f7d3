/*
 * Exposes the Layers.DeleteList command by resolving the CRUD service named "Layer" per request
 * and forwarding the raw command to its "DeleteList" action, which deletes the rows whose Ids are
 * listed. The command's input schema is derived from the Layer model config held by the base
 * class.
 */
using CRUD.Core;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;

namespace CRUD.Models.Layer
{
    [Command("Layers.DeleteList")]
    public class LayerDeleteListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider

    {
        private readonly ICRUDServiceManager _manager;

        public LayerDeleteListCommandHandler(ICRUDServiceManager manager) : base(LayerConfig.Value) => _manager = manager;

        /// <summary>
        /// Ignores commandName and context, and throws ModelNotLoaded if no Layer service is
        /// registered.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService(@"Layer")
                ?? throw new SALCommandException("ModelNotLoaded",
                    "CRUD-модель 'Layer' не загружена в рантайме"))
                .ExecuteAsync("DeleteList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "DeleteList");

        /// <summary>
        /// No result schema is declared for this command.
        /// </summary>
        public PropertyConfig[]? GetResultSchema(string commandName) => null;
    }
}
