/*
 * Exposes nine REST commands for the ProjectRepository CRUD model, each as a thin handler that
 * forwards the incoming JSON command to a runtime service and returns that service's JSON reply.
 * Every handler asks the injected manager for the "ProjectRepository" service on each call, then
 * runs ExecuteAsync with a fixed operation name. The same operation name goes to CommandSchemas.Of
 * along with the model configuration given to the base class, so the input schema a handler
 * advertises is tied to the operation it runs. Every handler returns null as its result schema.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;

namespace CRUD.Models.ProjectRepository
{
    /// <summary>
    /// The text after the dot matches the operation string in Handle and in GetCommandSchema; keep
    /// all three equal when adding or renaming a command, or the route, the executed operation and
    /// the advertised schema drift apart.
    /// </summary>
    [Command("ProjectRepositories.Get", Exposure.Rest)]
    public class ProjectRepositoryGetCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        /// <summary>
        /// Used only to resolve the model service inside Handle. The constructor does not resolve
        /// it, so each call sees whatever the manager holds when the command arrives.
        /// </summary>
        private readonly ICRUDServiceManager _manager;

        /// <summary>
        /// Passes the shared ProjectRepositoryConfig.Value to the base class, which exposes it as
        /// the _config field read by GetCommandSchema.
        /// </summary>
        public ProjectRepositoryGetCommandHandler(ICRUDServiceManager manager) : base(ProjectRepositoryConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// The command object is handed to the service as received, and whatever JObject the
        /// service returns becomes this handler's response.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // A null from GetService ends the call with a SALCommandException coded
            // ModelNotLoaded, whose Russian message says the CRUD model is not loaded at runtime,
            // rather than a null-reference error on the next line.
            var service = _manager.GetService("ProjectRepository") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectRepository' не загружена в рантайме");
            // The string here is the only thing in Handle that differs from the sibling handlers;
            // it selects the operation the service performs.
            return await service.ExecuteAsync("Get", command);
        }

        /// <summary>
        /// Derives the advertised input schema from the same configuration and operation name that
        /// Handle uses.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Get");
        /// <summary>
        /// Returns null for every command name, so this class describes no result shape.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Same pattern as the Get handler, with GetAll as route suffix, executed operation and schema
    /// key.
    /// </summary>
    [Command("ProjectRepositories.GetAll", Exposure.Rest)]
    public class ProjectRepositoryGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectRepositoryGetAllCommandHandler(ICRUDServiceManager manager) : base(ProjectRepositoryConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("ProjectRepository") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectRepository' не загружена в рантайме");
            // Runs the GetAll operation on the service looked up just above.
            return await service.ExecuteAsync("GetAll", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetAll");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Same pattern again; the GetList name appears in the attribute, in Handle and in
    /// GetCommandSchema.
    /// </summary>
    [Command("ProjectRepositories.GetList", Exposure.Rest)]
    public class ProjectRepositoryGetListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectRepositoryGetListCommandHandler(ICRUDServiceManager manager) : base(ProjectRepositoryConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("ProjectRepository") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectRepository' не загружена в рантайме");
            // Runs GetList with the unchanged command object.
            return await service.ExecuteAsync("GetList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Handler for the QueryFilter operation, built the same way as the others.
    /// </summary>
    [Command("ProjectRepositories.QueryFilter", Exposure.Rest)]
    public class ProjectRepositoryQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectRepositoryQueryFilterCommandHandler(ICRUDServiceManager manager) : base(ProjectRepositoryConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("ProjectRepository") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectRepository' не загружена в рантайме");
            // Runs QueryFilter; the shape of the filter inside the command is left entirely to the
            // service and its schema.
            return await service.ExecuteAsync("QueryFilter", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilter");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Handler for QueryFilterFirst, sharing the lookup, error and schema logic of its siblings.
    /// </summary>
    [Command("ProjectRepositories.QueryFilterFirst", Exposure.Rest)]
    public class ProjectRepositoryQueryFilterFirstCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectRepositoryQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(ProjectRepositoryConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("ProjectRepository") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectRepository' не загружена в рантайме");
            // Runs QueryFilterFirst; this class does not check or reshape what comes back.
            return await service.ExecuteAsync("QueryFilterFirst", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterFirst");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Handler for QueryFilterSingle, differing from the others only in the operation name.
    /// </summary>
    [Command("ProjectRepositories.QueryFilterSingle", Exposure.Rest)]
    public class ProjectRepositoryQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectRepositoryQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(ProjectRepositoryConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("ProjectRepository") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectRepository' не загружена в рантайме");
            // Runs QueryFilterSingle and returns the service reply directly.
            return await service.ExecuteAsync("QueryFilterSingle", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterSingle");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Handler for the Update operation; like the read handlers, it does no checks of its own on
    /// the command before calling the service.
    /// </summary>
    [Command("ProjectRepositories.Update", Exposure.Rest)]
    public class ProjectRepositoryUpdateCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectRepositoryUpdateCommandHandler(ICRUDServiceManager manager) : base(ProjectRepositoryConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("ProjectRepository") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectRepository' не загружена в рантайме");
            // Runs Update with the command as received.
            return await service.ExecuteAsync("Update", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Update");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Handler for UpdateList, built on the same shared configuration and manager.
    /// </summary>
    [Command("ProjectRepositories.UpdateList", Exposure.Rest)]
    public class ProjectRepositoryUpdateListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectRepositoryUpdateListCommandHandler(ICRUDServiceManager manager) : base(ProjectRepositoryConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("ProjectRepository") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectRepository' не загружена в рантайме");
            // Runs UpdateList and passes its result straight back.
            return await service.ExecuteAsync("UpdateList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "UpdateList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Handler for the Config operation, which goes through the same service call path as the data
    /// commands.
    /// </summary>
    [Command("ProjectRepositories.Config", Exposure.Rest)]
    public class ProjectRepositoryConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectRepositoryConfigCommandHandler(ICRUDServiceManager manager) : base(ProjectRepositoryConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("ProjectRepository") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectRepository' не загружена в рантайме");
            // Runs the Config operation; like every handler here, it depends on the model being
            // loaded in the manager when the call arrives.
            return await service.ExecuteAsync("Config", command);
        }

        /// <summary>
        /// Schema key is Config, matching the attribute suffix and the operation run in Handle.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Config");
        /// <summary>
        /// Null here as in every other handler in this set.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}
