/*
 * Exposes nine SAL commands, from EventProcessHandlers.Get to EventProcessHandlers.Config. Each is
 * a thin handler class that passes the raw JSON command to the CRUD service registered under the
 * model name EventProcessHandler. Every class follows the same path. The constructor stores the
 * ICRUDServiceManager and passes EventProcessHandlerConfig.Value to BaseModelValidation. Handle
 * looks up the service on each call and runs ExecuteAsync with a fixed operation name.
 * GetCommandSchema asks CommandSchemas for that operation's properties from the inherited _config,
 * and GetResultSchema returns null. The classes share no state beyond the static config value and
 * whatever the injected manager holds.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using System.Threading.Tasks;

namespace CRUD.Models.EventProcessHandler
{
    /// <summary>
    /// The attribute binds the name EventProcessHandlers.Get to this class with ExternalAndInternal
    /// exposure. The part after the dot is the same string passed to ExecuteAsync and
    /// CommandSchemas.Of below. If one is renamed and the others are not, the command runs a
    /// different operation from the one its schema describes.
    /// </summary>
    [Command("EventProcessHandlers.Get", Exposure.ExternalAndInternal)]
    public class EventProcessHandlerGetCommandHandler
        : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        /// <summary>
        /// Set once in the constructor and only read afterwards. Service lookup is deferred to
        /// Handle, so the manager held here is asked afresh on every command.
        /// </summary>
        private readonly ICRUDServiceManager _manager;

        /// <summary>
        /// The manager comes from the caller, typically a DI container. The base constructor
        /// receives the model's static config, which GetCommandSchema reads back through _config.
        /// </summary>
        public EventProcessHandlerGetCommandHandler(ICRUDServiceManager manager)
            : base(EventProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// The command JObject is handed over as is, and the service's JObject result is returned
        /// unchanged. No validation or reshaping happens in this method.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The lookup runs on every call, not in the constructor, so the handler can be built
            // while the model is absent. In that case the call fails with a SALCommandException
            // carrying the code ModelNotLoaded and a message that the CRUD model is not loaded in
            // the runtime.
            var svc = _manager.GetService("EventProcessHandler")
                ?? throw new SALCommandException("ModelNotLoaded",
                    "CRUD-модель 'EventProcessHandler' не загружена в рантайме");
            // The operation name Get is a fixed string chosen by this class. What the operation
            // does with the command body is up to the service.
            return await svc.ExecuteAsync("Get", command);
        }

        /// <summary>
        /// The schema depends only on the fixed operation name, so every commandName value gets the
        /// same property list.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "Get");

        /// <summary>
        /// Returns null for every command name, so this handler declares no result schema.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}

namespace CRUD.Models.EventProcessHandler
{
    /// <summary>
    /// Same pattern as the Get handler, bound to EventProcessHandlers.GetAll. The attribute suffix,
    /// the ExecuteAsync operation and the schema key all read GetAll.
    /// </summary>
    [Command("EventProcessHandlers.GetAll", Exposure.ExternalAndInternal)]
    public class EventProcessHandlerGetAllCommandHandler
        : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public EventProcessHandlerGetAllCommandHandler(ICRUDServiceManager manager)
            : base(EventProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var svc = _manager.GetService("EventProcessHandler")
                ?? throw new SALCommandException("ModelNotLoaded",
                    "CRUD-модель 'EventProcessHandler' не загружена в рантайме");
            // Forwards the command to the service's GetAll operation. A missing model fails first,
            // in the lookup above.
            return await svc.ExecuteAsync("GetAll", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "GetAll");

        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}

namespace CRUD.Models.EventProcessHandler
{
    /// <summary>
    /// Same forwarding pattern, bound to EventProcessHandlers.GetList, with GetList used for both
    /// execution and schema lookup.
    /// </summary>
    [Command("EventProcessHandlers.GetList", Exposure.ExternalAndInternal)]
    public class EventProcessHandlerGetListCommandHandler
        : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public EventProcessHandlerGetListCommandHandler(ICRUDServiceManager manager)
            : base(EventProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var svc = _manager.GetService("EventProcessHandler")
                ?? throw new SALCommandException("ModelNotLoaded",
                    "CRUD-модель 'EventProcessHandler' не загружена в рантайме");
            // Runs the GetList operation on the service found for the model name.
            return await svc.ExecuteAsync("GetList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "GetList");

        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}

namespace CRUD.Models.EventProcessHandler
{
    /// <summary>
    /// Same forwarding pattern, bound to EventProcessHandlers.QueryFilter.
    /// </summary>
    [Command("EventProcessHandlers.QueryFilter", Exposure.ExternalAndInternal)]
    public class EventProcessHandlerQueryFilterCommandHandler
        : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public EventProcessHandlerQueryFilterCommandHandler(ICRUDServiceManager manager)
            : base(EventProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var svc = _manager.GetService("EventProcessHandler")
                ?? throw new SALCommandException("ModelNotLoaded",
                    "CRUD-модель 'EventProcessHandler' не загружена в рантайме");
            // Runs the QueryFilter operation. Which filter properties the command may carry comes
            // from the CommandSchemas entry requested below under the same name.
            return await svc.ExecuteAsync("QueryFilter", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "QueryFilter");

        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}

namespace CRUD.Models.EventProcessHandler
{
    /// <summary>
    /// Same forwarding pattern, bound to EventProcessHandlers.QueryFilterFirst.
    /// </summary>
    [Command("EventProcessHandlers.QueryFilterFirst", Exposure.ExternalAndInternal)]
    public class EventProcessHandlerQueryFilterFirstCommandHandler
        : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public EventProcessHandlerQueryFilterFirstCommandHandler(ICRUDServiceManager manager)
            : base(EventProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var svc = _manager.GetService("EventProcessHandler")
                ?? throw new SALCommandException("ModelNotLoaded",
                    "CRUD-модель 'EventProcessHandler' не загружена в рантайме");
            // Runs QueryFilterFirst. This handler returns whatever JObject the service produces.
            return await svc.ExecuteAsync("QueryFilterFirst", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "QueryFilterFirst");

        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}

namespace CRUD.Models.EventProcessHandler
{
    /// <summary>
    /// Same forwarding pattern, bound to EventProcessHandlers.QueryFilterSingle.
    /// </summary>
    [Command("EventProcessHandlers.QueryFilterSingle", Exposure.ExternalAndInternal)]
    public class EventProcessHandlerQueryFilterSingleCommandHandler
        : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public EventProcessHandlerQueryFilterSingleCommandHandler(ICRUDServiceManager manager)
            : base(EventProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var svc = _manager.GetService("EventProcessHandler")
                ?? throw new SALCommandException("ModelNotLoaded",
                    "CRUD-модель 'EventProcessHandler' не загружена в рантайме");
            // Runs QueryFilterSingle. Any exception from the service reaches the caller, because
            // nothing here catches it.
            return await svc.ExecuteAsync("QueryFilterSingle", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "QueryFilterSingle");

        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}

namespace CRUD.Models.EventProcessHandler
{
    /// <summary>
    /// Same forwarding pattern, bound to EventProcessHandlers.Update.
    /// </summary>
    [Command("EventProcessHandlers.Update", Exposure.ExternalAndInternal)]
    public class EventProcessHandlerUpdateCommandHandler
        : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public EventProcessHandlerUpdateCommandHandler(ICRUDServiceManager manager)
            : base(EventProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var svc = _manager.GetService("EventProcessHandler")
                ?? throw new SALCommandException("ModelNotLoaded",
                    "CRUD-модель 'EventProcessHandler' не загружена в рантайме");
            // Runs the Update operation with the command body. This class does not check its
            // content before the call.
            return await svc.ExecuteAsync("Update", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "Update");

        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}

namespace CRUD.Models.EventProcessHandler
{
    /// <summary>
    /// Same forwarding pattern, bound to EventProcessHandlers.UpdateList.
    /// </summary>
    [Command("EventProcessHandlers.UpdateList", Exposure.ExternalAndInternal)]
    public class EventProcessHandlerUpdateListCommandHandler
        : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public EventProcessHandlerUpdateListCommandHandler(ICRUDServiceManager manager)
            : base(EventProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var svc = _manager.GetService("EventProcessHandler")
                ?? throw new SALCommandException("ModelNotLoaded",
                    "CRUD-модель 'EventProcessHandler' не загружена в рантайме");
            // Runs UpdateList on the service. This handler makes one call and returns one JObject
            // result, whatever the command carries.
            return await svc.ExecuteAsync("UpdateList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "UpdateList");

        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}

namespace CRUD.Models.EventProcessHandler
{
    /// <summary>
    /// Same forwarding pattern, bound to EventProcessHandlers.Config. Like the other handlers, this
    /// one forwards to the service instead of reading EventProcessHandlerConfig.Value directly.
    /// </summary>
    [Command("EventProcessHandlers.Config", Exposure.ExternalAndInternal)]
    public class EventProcessHandlerConfigCommandHandler
        : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public EventProcessHandlerConfigCommandHandler(ICRUDServiceManager manager)
            : base(EventProcessHandlerConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var svc = _manager.GetService("EventProcessHandler")
                ?? throw new SALCommandException("ModelNotLoaded",
                    "CRUD-модель 'EventProcessHandler' не загружена в рантайме");
            // Runs the service's Config operation. The request still fails with ModelNotLoaded
            // when the model is missing, even though the config value itself is static.
            return await svc.ExecuteAsync("Config", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "Config");

        /// <summary>
        /// Returns null here too, matching the other handlers, so no result schema is declared for
        /// Config.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}
