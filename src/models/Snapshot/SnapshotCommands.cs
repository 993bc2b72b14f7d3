/*
 * Exposes the Snapshot CRUD model as nine locally exposed SAL commands, one handler class per
 * operation. Every handler passes the shared SnapshotConfig.Value to its validation base and keeps
 * the injected service manager. On each call the handler asks the manager for the service
 * registered as "Snapshot". It forwards the raw JSON command to that service's ExecuteAsync under
 * a fixed operation name and returns the service's JObject unchanged. Command schemas come from
 * the same config, selected by that operation name, and no result schema is declared.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.Snapshot
{
    /// <summary>
    /// The command name registered here and the operation string used in Handle and
    /// GetCommandSchema follow one pattern, "Snapshots." plus the operation, so keep all three in
    /// step when renaming or adding a handler.
    /// </summary>
    [Command("Snapshots.Get", Exposure.Local)]
    public class SnapshotGetCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        /// <summary>
        /// Kept from construction; the Snapshot service itself is not cached here but fetched from
        /// this manager on every call.
        /// </summary>
        private readonly ICRUDServiceManager _manager;

        /// <summary>
        /// SnapshotConfig.Value goes to the base class, which supplies the _config read by
        /// GetCommandSchema, so every handler in this file works from the same model configuration.
        /// </summary>
        public SnapshotGetCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The null check runs before ExecuteAsync, so when no "Snapshot" service is loaded the
            // call fails with a SALCommandException coded "ModelNotLoaded" and nothing reaches the
            // model. Because the lookup happens on each call, a model loaded after this handler
            // was created is still found.
            return await (_manager.GetService("Snapshot") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Snapshot' не загружена в рантайме")).ExecuteAsync("Get", command);
        }

        /// <summary>
        /// Builds the parameter schema from the shared config for the "Get" operation, so each
        /// handler advertises the fields for its own operation rather than the whole model.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Get");
        /// <summary>
        /// Returning null means this command publishes no result schema, and callers receive
        /// whatever JObject the service produces.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Same flow as the Get handler, differing only in the "GetAll" operation string passed to the
    /// service and to the schema lookup.
    /// </summary>
    [Command("Snapshots.GetAll", Exposure.Local)]
    public class SnapshotGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public SnapshotGetAllCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("Snapshot") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Snapshot' не загружена в рантайме")).ExecuteAsync("GetAll", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetAll");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    [Command("Snapshots.GetList", Exposure.Local)]
    public class SnapshotGetListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public SnapshotGetListCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The command JObject is passed on as received, so any fields it carries are
            // interpreted by the Snapshot service for "GetList", not by this handler.
            return await (_manager.GetService("Snapshot") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Snapshot' не загружена в рантайме")).ExecuteAsync("GetList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// QueryFilter, QueryFilterFirst and QueryFilterSingle follow the same pattern, each as its own
    /// class, since each class carries exactly one Command attribute name.
    /// </summary>
    [Command("Snapshots.QueryFilter", Exposure.Local)]
    public class SnapshotQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public SnapshotQueryFilterCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("Snapshot") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Snapshot' не загружена в рантайме")).ExecuteAsync("QueryFilter", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilter");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    [Command("Snapshots.QueryFilterFirst", Exposure.Local)]
    public class SnapshotQueryFilterFirstCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public SnapshotQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("Snapshot") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Snapshot' не загружена в рантайме")).ExecuteAsync("QueryFilterFirst", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterFirst");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    [Command("Snapshots.QueryFilterSingle", Exposure.Local)]
    public class SnapshotQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public SnapshotQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("Snapshot") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Snapshot' не загружена в рантайме")).ExecuteAsync("QueryFilterSingle", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterSingle");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Write operations take the identical path, and this handler adds no checks of its own, so any
    /// validation for "Update" happens inside the service or the base class.
    /// </summary>
    [Command("Snapshots.Update", Exposure.Local)]
    public class SnapshotUpdateCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public SnapshotUpdateCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("Snapshot") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Snapshot' не загружена в рантайме")).ExecuteAsync("Update", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Update");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// UpdateList forwards the whole command in a single ExecuteAsync call, so how the items inside
    /// it are processed is decided by the service.
    /// </summary>
    [Command("Snapshots.UpdateList", Exposure.Local)]
    public class SnapshotUpdateListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public SnapshotUpdateListCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("Snapshot") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Snapshot' не загружена в рантайме")).ExecuteAsync("UpdateList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "UpdateList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    /// <summary>
    /// Config is dispatched like the data operations, as operation "Config" on the same service, so
    /// it also fails with ModelNotLoaded when the model is absent.
    /// </summary>
    [Command("Snapshots.Config", Exposure.Local)]
    public class SnapshotConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public SnapshotConfigCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("Snapshot") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Snapshot' не загружена в рантайме")).ExecuteAsync("Config", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Config");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}
