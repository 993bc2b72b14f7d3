/*
 * Exposes the Release CRUD model as twelve public commands under the Releases prefix, with one
 * thin handler class per operation. Each handler gets an ICRUDServiceManager through its
 * constructor. On every call it resolves the service registered as "Release" and passes the raw
 * JSON command to that service's ExecuteAsync under a fixed operation name. Schema requests are
 * answered from the configuration each handler hands to BaseModelValidation, narrowed to the same
 * operation name. No handler declares a result schema.
 */
using System.Threading.Tasks;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using CRUD.Core.Definitions;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.Release
{
    /// <summary>
    /// Binds the name Releases.Delete to this class. The text after the prefix equals the operation
    /// string used in Handle and GetCommandSchema, so all three must be renamed together.
    /// </summary>
    [Command("Releases.Delete", Exposure.Public)]
    public class ReleaseDeleteCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        /// <summary>
        /// The manager is kept instead of the service, so the "Release" service is looked up again
        /// on each Handle call.
        /// </summary>
        private readonly ICRUDServiceManager _manager;
        /// <summary>
        /// ReleaseConfig.Value goes to the base class, which supplies the _config that
        /// GetCommandSchema reads.
        /// </summary>
        public ReleaseDeleteCommandHandler(ICRUDServiceManager manager) : base(ReleaseConfig.Value)
            => _manager = manager;

        /// <summary>
        /// Resolves the service, awaits ExecuteAsync("Delete", command) and returns its JObject as
        /// is. If GetService yields null, the throw expression on the right of ?? raises
        /// SALCommandException with code ModelNotLoaded before ExecuteAsync is reached. For
        /// example, a Releases.Delete request while the model is absent fails with that code rather
        /// than a NullReferenceException.
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
            => await (_manager.GetService("Release") ?? throw new SALCommandException(Message: "CRUD-модель 'Release' не загружена в рантайме", Code: "ModelNotLoaded")).ExecuteAsync("Delete", command);

        /// <summary>
        /// Builds the input description by asking CommandSchemas for the "Delete" entry of the
        /// model configuration. The result depends only on that literal and _config.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "Delete");

        /// <summary>
        /// Returning null means no output shape is declared for this command.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
    }

    /// <summary>
    /// Same pattern as the Delete handler. Only the operation string "DeleteAll" differs, and it
    /// must match the attribute suffix.
    /// </summary>
    [Command("Releases.DeleteAll", Exposure.Public)]
    public class ReleaseDeleteAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public ReleaseDeleteAllCommandHandler(ICRUDServiceManager manager) : base(ReleaseConfig.Value)
            => _manager = manager;

        /// <summary>
        /// Forwards to the "DeleteAll" operation. Any filtering or confirmation comes from the JSON
        /// payload as the service reads it; the handler adds nothing.
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
            => await (_manager.GetService("Release") ?? throw new SALCommandException(Message: "CRUD-модель 'Release' не загружена в рантайме", Code: "ModelNotLoaded")).ExecuteAsync("DeleteAll", command);

        /// <summary>
        /// Schema for the "DeleteAll" operation, taken from the shared Release configuration.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "DeleteAll");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
    }

    /// <summary>
    /// Binds Releases.DeleteList. The class body repeats the Delete handler with "DeleteList" as
    /// the operation.
    /// </summary>
    [Command("Releases.DeleteList", Exposure.Public)]
    public class ReleaseDeleteListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public ReleaseDeleteListCommandHandler(ICRUDServiceManager manager) : base(ReleaseConfig.Value)
            => _manager = manager;

        /// <summary>
        /// Passes the whole command object to "DeleteList". The handler does not inspect or split
        /// any list it carries.
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
            => await (_manager.GetService("Release") ?? throw new SALCommandException(Message: "CRUD-модель 'Release' не загружена в рантайме", Code: "ModelNotLoaded")).ExecuteAsync("DeleteList", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "DeleteList");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
    }

    /// <summary>
    /// Binds Releases.Get to the "Get" operation of the same model service.
    /// </summary>
    [Command("Releases.Get", Exposure.Public)]
    public class ReleaseGetCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public ReleaseGetCommandHandler(ICRUDServiceManager manager) : base(ReleaseConfig.Value)
            => _manager = manager;

        /// <summary>
        /// The lookup and the ModelNotLoaded check behave exactly as in the other handlers. Only
        /// the literal "Get" reaches ExecuteAsync.
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
            => await (_manager.GetService("Release") ?? throw new SALCommandException(Message: "CRUD-модель 'Release' не загружена в рантайме", Code: "ModelNotLoaded")).ExecuteAsync("Get", command);

        /// <summary>
        /// The "Get" input schema comes from the same configuration object the base class was built
        /// with.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "Get");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
    }

    /// <summary>
    /// Binds Releases.GetAll. No input is built or checked here, so whatever JSON arrives goes to
    /// the service unchanged.
    /// </summary>
    [Command("Releases.GetAll", Exposure.Public)]
    public class ReleaseGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public ReleaseGetAllCommandHandler(ICRUDServiceManager manager) : base(ReleaseConfig.Value)
            => _manager = manager;

        /// <summary>
        /// Awaits the "GetAll" operation and returns the service's JObject.
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
            => await (_manager.GetService("Release") ?? throw new SALCommandException(Message: "CRUD-модель 'Release' не загружена в рантайме", Code: "ModelNotLoaded")).ExecuteAsync("GetAll", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "GetAll");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
    }

    /// <summary>
    /// Binds Releases.GetList to the "GetList" operation.
    /// </summary>
    [Command("Releases.GetList", Exposure.Public)]
    public class ReleaseGetListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public ReleaseGetListCommandHandler(ICRUDServiceManager manager) : base(ReleaseConfig.Value)
            => _manager = manager;

        /// <summary>
        /// Hands the command to "GetList". An exception thrown by ExecuteAsync surfaces from the
        /// await unchanged.
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
            => await (_manager.GetService("Release") ?? throw new SALCommandException(Message: "CRUD-модель 'Release' не загружена в рантайме", Code: "ModelNotLoaded")).ExecuteAsync("GetList", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "GetList");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
    }

    /// <summary>
    /// Binds Releases.QueryFilter. The filter itself is part of the JSON command and is read by the
    /// service, not by this class.
    /// </summary>
    [Command("Releases.QueryFilter", Exposure.Public)]
    public class ReleaseQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public ReleaseQueryFilterCommandHandler(ICRUDServiceManager manager) : base(ReleaseConfig.Value)
            => _manager = manager;

        /// <summary>
        /// Delegates to "QueryFilter" after the same null check on the resolved service.
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
            => await (_manager.GetService("Release") ?? throw new SALCommandException(Message: "CRUD-модель 'Release' не загружена в рантайме", Code: "ModelNotLoaded")).ExecuteAsync("QueryFilter", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "QueryFilter");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
    }

    /// <summary>
    /// Binds Releases.QueryFilterFirst. The handler is identical to QueryFilter apart from the
    /// operation name.
    /// </summary>
    [Command("Releases.QueryFilterFirst", Exposure.Public)]
    public class ReleaseQueryFilterFirstCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public ReleaseQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(ReleaseConfig.Value)
            => _manager = manager;

        /// <summary>
        /// Delegates to "QueryFilterFirst". How an empty match is reported is decided by the
        /// service.
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
            => await (_manager.GetService("Release") ?? throw new SALCommandException(Message: "CRUD-модель 'Release' не загружена в рантайме", Code: "ModelNotLoaded")).ExecuteAsync("QueryFilterFirst", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "QueryFilterFirst");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
    }

    /// <summary>
    /// Binds Releases.QueryFilterSingle. This is the third handler in the filter group, again
    /// differing only in its literal.
    /// </summary>
    [Command("Releases.QueryFilterSingle", Exposure.Public)]
    public class ReleaseQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public ReleaseQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(ReleaseConfig.Value)
            => _manager = manager;

        /// <summary>
        /// Delegates to "QueryFilterSingle" and returns the service result as is.
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
            => await (_manager.GetService("Release") ?? throw new SALCommandException(Message: "CRUD-модель 'Release' не загружена в рантайме", Code: "ModelNotLoaded")).ExecuteAsync("QueryFilterSingle", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "QueryFilterSingle");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
    }

    /// <summary>
    /// Binds Releases.Update to the model's "Update" operation.
    /// </summary>
    [Command("Releases.Update", Exposure.Public)]
    public class ReleaseUpdateCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public ReleaseUpdateCommandHandler(ICRUDServiceManager manager) : base(ReleaseConfig.Value)
            => _manager = manager;

        /// <summary>
        /// The update payload passes straight through. Validation belongs to the service or to
        /// callers that use the schema.
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
            => await (_manager.GetService("Release") ?? throw new SALCommandException(Message: "CRUD-модель 'Release' не загружена в рантайме", Code: "ModelNotLoaded")).ExecuteAsync("Update", command);

        /// <summary>
        /// Callers can read this schema to learn which fields "Update" accepts before they send a
        /// command.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "Update");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
    }

    /// <summary>
    /// Binds Releases.UpdateList, the list form of Update.
    /// </summary>
    [Command("Releases.UpdateList", Exposure.Public)]
    public class ReleaseUpdateListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public ReleaseUpdateListCommandHandler(ICRUDServiceManager manager) : base(ReleaseConfig.Value)
            => _manager = manager;

        /// <summary>
        /// Forwards the whole command to "UpdateList" in one call, so one request leads to one
        /// ExecuteAsync.
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
            => await (_manager.GetService("Release") ?? throw new SALCommandException(Message: "CRUD-модель 'Release' не загружена в рантайме", Code: "ModelNotLoaded")).ExecuteAsync("UpdateList", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "UpdateList");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
    }

    /// <summary>
    /// Binds Releases.Config. It is routed through ExecuteAsync like the data operations, not
    /// answered from ReleaseConfig directly.
    /// </summary>
    [Command("Releases.Config", Exposure.Public)]
    public class ReleaseConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public ReleaseConfigCommandHandler(ICRUDServiceManager manager) : base(ReleaseConfig.Value)
            => _manager = manager;

        /// <summary>
        /// Even the configuration request needs the loaded "Release" service and fails with
        /// ModelNotLoaded without it.
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SALContext context)
            => await (_manager.GetService("Release") ?? throw new SALCommandException(Message: "CRUD-модель 'Release' не загружена в рантайме", Code: "ModelNotLoaded")).ExecuteAsync("Config", command);

        /// <summary>
        /// Asks CommandSchemas for a "Config" entry in the same way as for the data operations.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "Config");

        /// <summary>
        /// As in every handler here, no result schema is declared.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
    }
}
