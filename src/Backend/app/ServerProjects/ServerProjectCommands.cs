/*
 * Defines eight command handlers, each passing one public "ServerProjects.*" command to the
 * operation of the same suffix on the runtime CRUD service registered as "ServerProject". On every
 * call a handler looks the service up through the injected manager. If the lookup returns null, it
 * throws a SALCommandException with code "ModelNotLoaded". Otherwise it awaits the service and
 * returns its JSON unchanged. Each constructor hands ServerProjectConfig.Value to the base class,
 * and the schema methods build the input schema from the inherited _config plus the operation
 * name. No handler publishes a result schema.
 */
using System.Threading.Tasks;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.ServerProject
{

    /// <summary>
    /// Команда: Получение всех объектов модели.
    /// </summary>
    [Command("ServerProjects.GetAll", Exposure.Public)]
    public class ServerProjectGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        /// <summary>
        /// The manager is stored instead of a resolved service, so "ServerProject" is looked up
        /// again for every command rather than once at construction.
        /// </summary>
        private readonly ICRUDServiceManager _manager;

        /// <summary>
        /// The base class receives the model configuration here, and GetCommandSchema later reads
        /// it back as the inherited _config.
        /// </summary>
        public ServerProjectGetAllCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// commandName and context are not used: the operation is fixed to "GetAll" and the
        /// incoming JSON is forwarded as is, with no checks in this method.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The null-coalescing throw turns an absent model into a coded command error, instead
            // of a NullReferenceException when ExecuteAsync is called.
            var s = _manager.GetService("ServerProject")
                ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
            return await s.ExecuteAsync("GetAll", command);
        }

        /// <summary>
        /// The input schema is whatever CommandSchemas.Of derives from the model config for the
        /// "GetAll" operation, so changing the config changes the published schema.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetAll");
        /// <summary>
        /// A null result schema leaves the response shape undeclared; callers get whatever JSON the
        /// service produces.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Команда: Получение списка объектов модели.
    /// </summary>
    [Command("ServerProjects.GetList", Exposure.Public)]
    public class ServerProjectGetListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ServerProjectGetListCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// This follows the same path as GetAll, and only the operation string differs; that string
        /// must match the suffix in the Command attribute, because nothing here checks the two
        /// against each other.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var s = _manager.GetService("ServerProject")
                ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
            return await s.ExecuteAsync("GetList", command);
        }

        /// <summary>
        /// "GetList" is passed here as well as in Handle, so both must be renamed together.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Команда: Получение списка объектов модели, отфильтрованных по условию.
    /// </summary>
    [Command("ServerProjects.QueryFilter", Exposure.Public)]
    public class ServerProjectQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ServerProjectQueryFilterCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// The filter condition travels inside the command JSON; this handler does not read or
        /// check it and leaves its interpretation to the service.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var s = _manager.GetService("ServerProject")
                ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
            return await s.ExecuteAsync("QueryFilter", command);
        }

        /// <summary>
        /// The schema for "QueryFilter" comes from the same config, so it describes the filter
        /// input that the service expects.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilter");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Команда: Получение первого объекта модели, отфильтрованного по условию.
    /// </summary>
    [Command("ServerProjects.QueryFilterFirst", Exposure.Public)]
    public class ServerProjectQueryFilterFirstCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ServerProjectQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// Which object counts as first, and what happens when none matches, is up to the service's
        /// "QueryFilterFirst" operation, not this handler.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var s = _manager.GetService("ServerProject")
                ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
            return await s.ExecuteAsync("QueryFilterFirst", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterFirst");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Команда: Получение одного объекта модели, отфильтрованного по условию.
    /// </summary>
    [Command("ServerProjects.QueryFilterSingle", Exposure.Public)]
    public class ServerProjectQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ServerProjectQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// Any error the service raises when zero or several objects match propagates through the
        /// await unchanged, because this handler has no try/catch.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var s = _manager.GetService("ServerProject")
                ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
            return await s.ExecuteAsync("QueryFilterSingle", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterSingle");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Команда: Изменение существующего объекта модели.
    /// </summary>
    [Command("ServerProjects.Update", Exposure.Public)]
    public class ServerProjectUpdateCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ServerProjectUpdateCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// The update payload goes to the service without any local validation, even though the
        /// class derives from BaseModelValidation.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var s = _manager.GetService("ServerProject")
                ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
            // The returned JObject is the service's reply to "Update", passed back without
            // wrapping.
            return await s.ExecuteAsync("Update", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Update");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Команда: Пакетное изменение существующих объектов модели.
    /// </summary>
    [Command("ServerProjects.UpdateList", Exposure.Public)]
    public class ServerProjectUpdateListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ServerProjectUpdateListCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// Batch updates use the same single call as other operations; any per-item handling or
        /// partial failure happens inside the service's "UpdateList".
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var s = _manager.GetService("ServerProject")
                ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
            return await s.ExecuteAsync("UpdateList", command);
        }

        /// <summary>
        /// The batch input schema is requested under "UpdateList", separately from "Update", so the
        /// two can differ in the model config.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "UpdateList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Команда: Получение конфигурации модели.
    /// </summary>
    [Command("ServerProjects.Config", Exposure.Public)]
    public class ServerProjectConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ServerProjectConfigCommandHandler(ICRUDServiceManager manager) : base(ServerProjectConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// Even a configuration read goes through the service lookup, so "ServerProjects.Config"
        /// also fails with "ModelNotLoaded" when the model is absent.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var s = _manager.GetService("ServerProject")
                ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
            // The configuration is returned by the service's "Config" operation, not built from
            // the local _config.
            return await s.ExecuteAsync("Config", command);
        }

        /// <summary>
        /// GetCommandSchema also covers "Config", so this command's input description comes from
        /// the same model configuration as the other seven.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Config");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}
