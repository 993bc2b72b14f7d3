/*
 * Registers externally exposed commands named ProjectLayers.<Action>, each handled by its own
 * class that forwards to the ProjectLayer CRUD service. On every call a handler looks the service
 * up by name in the service manager, fails with ModelNotLoaded when it is missing, and calls
 * ExecuteAsync with a fixed action name, so the executor's validation and dispatch apply. Each
 * handler also describes its input through CommandSchemas built from the model configuration and
 * declares no result schema.
 */
using CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;


namespace CRUD.Models.ProjectLayer
{
    /// <summary>
    /// The attribute binds the command name ProjectLayers.Add and marks it as external.
    /// </summary>
    [Command("ProjectLayers.Add", Exposure.External)]
    public class ProjectLayerAddCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        /// <summary>
        /// Only the manager is kept; the service is looked up on each call rather than stored.
        /// </summary>
        private readonly ICRUDServiceManager _manager;

        /// <summary>
        /// The base class receives the same config the executor uses, and GetCommandSchema reads it
        /// back through _config.
        /// </summary>
        public ProjectLayerAddCommandHandler(ICRUDServiceManager manager) : base(ProjectLayerConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// The commandName argument is ignored; the action is always Add, whatever name the host
        /// passes.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // A null service becomes a SALCommandException with code ModelNotLoaded instead of a
            // null dereference.
            var service = _manager.GetService("ProjectLayer")
                ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectLayer' не загружена в рантайме");

            // The command object is passed on unchanged, so its keys must follow what AddAsync in
            // the executor reads.
            return await service.ExecuteAsync("Add", command);
        }

        /// <summary>
        /// Input schema for the Add action, built from _config.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Add");
        /// <summary>
        /// Null means no result schema is declared.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Forwards the same way as the Add handler, with action AddList, whose command carries a
    /// Models array.
    /// </summary>
    [Command("ProjectLayers.AddList", Exposure.External)]
    public class ProjectLayerAddListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectLayerAddListCommandHandler(ICRUDServiceManager manager) : base(ProjectLayerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("ProjectLayer")
                ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectLayer' не загружена в рантайме");

            return await service.ExecuteAsync("AddList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "AddList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Forwards as Delete; the command needs a top-level Id.
    /// </summary>
    [Command("ProjectLayers.Delete", Exposure.External)]
    public class ProjectLayerDeleteCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectLayerDeleteCommandHandler(ICRUDServiceManager manager) : base(ProjectLayerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("ProjectLayer")
                ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectLayer' не загружена в рантайме");

            return await service.ExecuteAsync("Delete", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Delete");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Forwards as DeleteAll, which removes every row whatever the command holds.
    /// </summary>
    [Command("ProjectLayers.DeleteAll", Exposure.External)]
    public class ProjectLayerDeleteAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectLayerDeleteAllCommandHandler(ICRUDServiceManager manager) : base(ProjectLayerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("ProjectLayer")
                ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectLayer' не загружена в рантайме");

            return await service.ExecuteAsync("DeleteAll", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "DeleteAll");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Forwards as DeleteList; the command carries an Ids array.
    /// </summary>
    [Command("ProjectLayers.DeleteList", Exposure.External)]
    public class ProjectLayerDeleteListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectLayerDeleteListCommandHandler(ICRUDServiceManager manager) : base(ProjectLayerConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// As in the other handlers, the lookup and null check run on every call.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("ProjectLayer")
                ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectLayer' не загружена в рантайме");

            return await service.ExecuteAsync("DeleteList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "DeleteList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}
