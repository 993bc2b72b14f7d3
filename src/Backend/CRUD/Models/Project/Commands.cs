/*
 * Exposes operations on the Project model as named commands, with one handler class per operation.
 * Each handler gets an ICRUDServiceManager through its constructor. On every Handle call it looks
 * up the "Project" service and passes the command JObject, as received, to that service's
 * ExecuteAsync. The operation name it passes matches the part of the command name after
 * "Projects.". If the lookup returns null, the call fails with a SALCommandException coded
 * "ModelNotLoaded", and command schemas come from the config held by the BaseModelValidation base,
 * which every constructor seeds with ProjectConfig.Value.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.Project
{
    /// <summary>
    /// Callers use the attribute string as the command name, and the "GetAll" literals in Handle
    /// and GetCommandSchema are separate strings that must match its suffix when any of them is
    /// renamed.
    /// </summary>
    [Command("Projects.GetAll")]
    public class ProjectGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        /// <summary>
        /// The Project service is resolved from this manager on each call and is never stored by
        /// the handler.
        /// </summary>
        private readonly ICRUDServiceManager _manager;

        /// <summary>
        /// ProjectConfig.Value goes to the base class, and the _config field read in
        /// GetCommandSchema is inherited from that base.
        /// </summary>
        public ProjectGetAllCommandHandler(ICRUDServiceManager manager) : base(ProjectConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The ?? throw is checked before ExecuteAsync, so a missing Project service becomes a
            // command error coded "ModelNotLoaded" instead of a null dereference; the context
            // argument is not forwarded, so the service sees only the command object.
            return await (_manager.GetService("Project") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Project' не загружена в рантайме")).ExecuteAsync("GetAll", command);
        }
        /// <summary>
        /// CommandSchemas.Of builds the property list from the model config for the "GetAll"
        /// operation; commandName is not consulted, so the same schema is returned under any
        /// registered name.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "GetAll");
        }

        /// <summary>
        /// Returning null means this handler declares no shape for the JObject it returns.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    /// <summary>
    /// Follows the same pattern as the GetAll handler, bound to the "GetList" operation.
    /// </summary>
    [Command("Projects.GetList")]
    public class ProjectGetListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectGetListCommandHandler(ICRUDServiceManager manager) : base(ProjectConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// The lookup and null check are the same as in GetAll; only the operation name "GetList"
        /// differs.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("Project") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Project' не загружена в рантайме")).ExecuteAsync("GetList", command);
        }
        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            // Schema for "GetList", built from the same inherited config.
            return CommandSchemas.Of(_config, "GetList");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    /// <summary>
    /// Routes "Projects.QueryFilter" to the service's "QueryFilter" operation.
    /// </summary>
    [Command("Projects.QueryFilter")]
    public class ProjectQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectQueryFilterCommandHandler(ICRUDServiceManager manager) : base(ProjectConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The command object reaches the service as received, and this handler does no
            // filtering itself.
            return await (_manager.GetService("Project") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Project' не загружена в рантайме")).ExecuteAsync("QueryFilter", command);
        }
        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "QueryFilter");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    /// <summary>
    /// Routes "Projects.QueryFilterFirst" to the operation of the same name.
    /// </summary>
    [Command("Projects.QueryFilterFirst")]
    public class ProjectQueryFilterFirstCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(ProjectConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // A missing Project service throws here before "QueryFilterFirst" is attempted.
            return await (_manager.GetService("Project") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Project' не загружена в рантайме")).ExecuteAsync("QueryFilterFirst", command);
        }
        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "QueryFilterFirst");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    /// <summary>
    /// Routes "Projects.QueryFilterSingle" to the "QueryFilterSingle" operation.
    /// </summary>
    [Command("Projects.QueryFilterSingle")]
    public class ProjectQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(ProjectConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // Whatever JObject ExecuteAsync yields for "QueryFilterSingle" is returned as is.
            return await (_manager.GetService("Project") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Project' не загружена в рантайме")).ExecuteAsync("QueryFilterSingle", command);
        }
        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "QueryFilterSingle");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    /// <summary>
    /// Routes "Projects.Update" to the service's "Update" operation.
    /// </summary>
    [Command("Projects.Update")]
    public class ProjectUpdateCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectUpdateCommandHandler(ICRUDServiceManager manager) : base(ProjectConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // Every call repeats the service lookup; nothing is cached between calls.
            return await (_manager.GetService("Project") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Project' не загружена в рантайме")).ExecuteAsync("Update", command);
        }
        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            // The "Update" schema string must match the operation string in Handle.
            return CommandSchemas.Of(_config, "Update");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    /// <summary>
    /// Routes "Projects.UpdateList" to the "UpdateList" operation.
    /// </summary>
    [Command("Projects.UpdateList")]
    public class ProjectUpdateListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectUpdateListCommandHandler(ICRUDServiceManager manager) : base(ProjectConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The command object is passed through as received, and the lookup and error code
            // match the other handlers.
            return await (_manager.GetService("Project") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Project' не загружена в рантайме")).ExecuteAsync("UpdateList", command);
        }
        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "UpdateList");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    /// <summary>
    /// Routes "Projects.Config" to the service's "Config" operation.
    /// </summary>
    [Command("Projects.Config")]
    public class ProjectConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ProjectConfigCommandHandler(ICRUDServiceManager manager) : base(ProjectConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The "Config" operation is run through ExecuteAsync like the others, so a missing
            // model gives the same "ModelNotLoaded" error.
            return await (_manager.GetService("Project") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Project' не загружена в рантайме")).ExecuteAsync("Config", command);
        }
        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "Config");
        }

        /// <summary>
        /// Like every handler in this file, it provides no result schema.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

}
