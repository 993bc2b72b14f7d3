/*
 * Handles the "CRUDModels.Add" application command by forwarding the raw JSON to the "Add" action
 * of the "CRUDModel" executor, and builds its input schema from the model config given to the base
 * class.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using System;
using System.Threading.Tasks;

namespace CRUD.Models.CRUDModel
{
    [Command("CRUDModels.Add", Exposure.Application)]
    public class CRUDModelAddCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public CRUDModelAddCommandHandler(ICRUDServiceManager manager) : base(CRUDModelConfig.Value) { _manager = manager; }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The executor is looked up on every call, so a model that is not loaded yields a
            // ModelNotLoaded command exception rather than a null reference.
            var executor = (_manager.GetService("CRUDModel")) ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель '" + "CRUDModel" + "' не загружена в рантайме");
            return await executor.ExecuteAsync("Add", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Add");

        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}
