/*
 * Exposes the "FrontProcessHandler" CRUD model as named commands, with one handler class per
 * operation, each registered as "FrontProcessHandlers.<Operation>". A handler does no work of its
 * own. On each call it asks the injected ICRUDServiceManager for the "FrontProcessHandler" service
 * and raises a SALCommandException coded "ModelNotLoaded" when none comes back. Otherwise it
 * passes the raw JObject command to ExecuteAsync with its operation name and returns that result
 * unchanged. For schema queries, each class hands the FrontProcessHandlerConfig.Value it gave its
 * base to CommandSchemas.Of with the same operation name, and reports no result schema.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;

using Newtonsoft.Json.Linq;

using SAL.Abstractions;
using SAL.Schema;

using System;
using System.Threading.Tasks;




namespace CRUD.Models.FrontProcessHandler 
{

    #region "Add"

    /// <summary>
    /// Handles "FrontProcessHandlers.Add". The attribute suffix, the string passed to ExecuteAsync
    /// and the string passed to CommandSchemas.Of must all change together, or the command would
    /// run one operation while describing another.
    /// </summary>
    [Command("FrontProcessHandlers.Add")]
    public class FrontProcessHandlerAddCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        /// <summary>
        /// Used only for lookup: the model service is fetched on every call rather than stored, so
        /// a model loaded after this handler is built is still found.
        /// </summary>
        private readonly ICRUDServiceManager _manager;

        /// <summary>
        /// Passing FrontProcessHandlerConfig.Value to the base fills the inherited _config that
        /// GetCommandSchema reads.
        /// </summary>
        public FrontProcessHandlerAddCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// commandName and context are not read, so the outcome depends only on the operation name
        /// fixed here and on command, which reaches the service as received.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // If GetService returns null, the throw expression fires before ExecuteAsync is
            // reached, so the caller gets the "ModelNotLoaded" error rather than a
            // NullReferenceException; otherwise the awaited service result is returned as is.
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("Add", command);
        }

        /// <summary>
        /// Describes the input from the "Add" entry of the model config; commandName is ignored, so
        /// any name passed yields the same schema.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "Add");
        }

        /// <summary>
        /// Returning null means this provider declares no shape for the result JObject.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    #endregion
    #region "AddList"

    /// <summary>
    /// Same flow as the Add handler, with "AddList" as the operation for both execution and schema,
    /// so the accepted payload layout is whatever the model config defines for that entry.
    /// </summary>
    [Command("FrontProcessHandlers.AddList")]
    public class FrontProcessHandlerAddListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public FrontProcessHandlerAddListCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The lookup repeats per call, and a missing model raises the same "ModelNotLoaded"
            // exception whichever operation was requested.
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("AddList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "AddList");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    #endregion
    #region "Delete"

    /// <summary>
    /// Routes "FrontProcessHandlers.Delete" to the model's "Delete" operation; Handle itself reads
    /// nothing from command before forwarding it.
    /// </summary>
    [Command("FrontProcessHandlers.Delete")]
    public class FrontProcessHandlerDeleteCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public FrontProcessHandlerDeleteCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The lookup key "FrontProcessHandler" is singular while the command prefix is plural;
            // both are separate literals, so renaming one leaves the other untouched.
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("Delete", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "Delete");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    #endregion
    #region "DeleteAll"

    /// <summary>
    /// DeleteAll keeps the same shape: command is forwarded even though the handler never inspects
    /// it, so whatever fields it carries reach the service.
    /// </summary>
    [Command("FrontProcessHandlers.DeleteAll")]
    public class FrontProcessHandlerDeleteAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public FrontProcessHandlerDeleteAllCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("DeleteAll", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            // The schema comes from the "DeleteAll" entry; if the config has none, the result is
            // whatever CommandSchemas.Of returns for a missing operation.
            return CommandSchemas.Of(_config, "DeleteAll");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    #endregion
    #region "DeleteList"

    /// <summary>
    /// Handles "FrontProcessHandlers.DeleteList" by delegating to the "DeleteList" operation of the
    /// same model service.
    /// </summary>
    [Command("FrontProcessHandlers.DeleteList")]
    public class FrontProcessHandlerDeleteListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public FrontProcessHandlerDeleteListCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // No try/catch surrounds ExecuteAsync, so a failure inside the service propagates to
            // the command dispatcher unchanged.
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("DeleteList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "DeleteList");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    #endregion
    #region "Get"

    /// <summary>
    /// Handles "FrontProcessHandlers.Get"; its result JObject is produced entirely by the service,
    /// and this class adds nothing to it.
    /// </summary>
    [Command("FrontProcessHandlers.Get")]
    public class FrontProcessHandlerGetCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public FrontProcessHandlerGetCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("Get", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "Get");
        }

        /// <summary>
        /// No result schema is declared, so callers inspecting this provider learn nothing about
        /// the returned object's fields.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    #endregion
    #region "GetAll"

    /// <summary>
    /// GetAll differs from Get only in the operation string passed to the service and to the schema
    /// lookup.
    /// </summary>
    [Command("FrontProcessHandlers.GetAll")]
    public class FrontProcessHandlerGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public FrontProcessHandlerGetAllCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The command object is handed over even for this operation, so any options in it are
            // interpreted by the service, not here.
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("GetAll", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "GetAll");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    #endregion
    #region "GetList"

    /// <summary>
    /// Handles "FrontProcessHandlers.GetList" by delegating to the "GetList" operation.
    /// </summary>
    [Command("FrontProcessHandlers.GetList")]
    public class FrontProcessHandlerGetListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public FrontProcessHandlerGetListCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("GetList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            // Must name the same operation as Handle, since a mismatch would advertise the input
            // of a different command.
            return CommandSchemas.Of(_config, "GetList");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    #endregion
    #region "QueryFilter"

    /// <summary>
    /// Handles "FrontProcessHandlers.QueryFilter"; the filter content in command is not parsed or
    /// checked by this class.
    /// </summary>
    [Command("FrontProcessHandlers.QueryFilter")]
    public class FrontProcessHandlerQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public FrontProcessHandlerQueryFilterCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The operation string "QueryFilter" is the only thing that separates this call from
            // the First and Single variants below.
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("QueryFilter", command);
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

    #endregion
    #region "QueryFilterFirst"

    /// <summary>
    /// Handles "FrontProcessHandlers.QueryFilterFirst" by delegating to the "QueryFilterFirst"
    /// operation of the model service.
    /// </summary>
    [Command("FrontProcessHandlers.QueryFilterFirst")]
    public class FrontProcessHandlerQueryFilterFirstCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public FrontProcessHandlerQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // What happens when nothing matches is decided by the service's "QueryFilterFirst"
            // operation; this handler only awaits and returns its result.
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("QueryFilterFirst", command);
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

    #endregion
    #region "QueryFilterSingle"

    /// <summary>
    /// Handles "FrontProcessHandlers.QueryFilterSingle" by delegating to the "QueryFilterSingle"
    /// operation; any rule on how many matches are allowed lives in the service.
    /// </summary>
    [Command("FrontProcessHandlers.QueryFilterSingle")]
    public class FrontProcessHandlerQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public FrontProcessHandlerQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // An exception raised by the service for this operation passes through untouched, as
            // with every other handler here.
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("QueryFilterSingle", command);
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

    #endregion
    #region "Update"

    /// <summary>
    /// Handles "FrontProcessHandlers.Update"; the whole command object, not a subset, is sent to
    /// the service.
    /// </summary>
    [Command("FrontProcessHandlers.Update")]
    public class FrontProcessHandlerUpdateCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public FrontProcessHandlerUpdateCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("Update", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            // Input fields come from the "Update" entry of FrontProcessHandlerConfig.Value via the
            // inherited _config.
            return CommandSchemas.Of(_config, "Update");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    #endregion
    #region "UpdateList"

    /// <summary>
    /// Handles "FrontProcessHandlers.UpdateList" by delegating to the "UpdateList" operation.
    /// </summary>
    [Command("FrontProcessHandlers.UpdateList")]
    public class FrontProcessHandlerUpdateListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public FrontProcessHandlerUpdateListCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The service is resolved again here rather than shared with the Update handler, so
            // each handler instance holds only the manager.
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("UpdateList", command);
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

    #endregion
    #region "Config"

    /// <summary>
    /// Even "Config" is treated as an ordinary model operation: the reply comes from the service's
    /// ExecuteAsync, not from FrontProcessHandlerConfig.Value directly.
    /// </summary>
    [Command("FrontProcessHandlers.Config")]
    public class FrontProcessHandlerConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public FrontProcessHandlerConfigCommandHandler(ICRUDServiceManager manager) : base(FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("FrontProcessHandler") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("Config", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            // Looks up the "Config" entry in the same config used by every other handler in this
            // group.
            return CommandSchemas.Of(_config, "Config");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            // Like the rest, this declares no result schema, so the shape of the returned
            // configuration is not described here.
            return null;
        }
    }

    #endregion

}
