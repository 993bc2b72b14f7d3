/*
 * Five command handlers each tie one external "Snapshots.*" command name to a fixed action on the
 * CRUD service that the manager registers under "Snapshot". Handle forwards the raw JSON command
 * unchanged and returns whatever that service produces. The service is looked up on every call
 * rather than in the constructor, so the model only has to be loaded by the time a command
 * arrives. The schema methods return the subschema for the same action from the Snapshot model
 * config, and no result schema. The handlers keep no state besides the injected manager.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using CRUD.Models.Snapshot;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.Snapshot
{
    #region SnapshotAddCommandHandler

    /// <summary>
    /// The attribute name and the action string used in Handle and GetCommandSchema must stay in
    /// step; renaming one alone routes the command to a different or unknown action.
    /// </summary>
    [Command("Snapshots.Add")]
    public class SnapshotAddCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        /// <summary>
        /// Held for the handler's lifetime; the service it hands out is looked up again for each
        /// command.
        /// </summary>
        private readonly ICRUDServiceManager _manager;

        /// <summary>
        /// The base receives the Snapshot model config, and the schema methods read the same config
        /// through _config.
        /// </summary>
        public SnapshotAddCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// commandName and context are not read; the class alone fixes which action runs.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // If no service named "Snapshot" is registered, this throws SALCommandException with
            // code "ModelNotLoaded" before anything is executed.
            var commandExecutor = _manager.GetService("Snapshot")
                ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'Snapshot' не загружена в рантайме");

            // "Add" matches a case in SnapshotCRUDCommandExecutor.ExecuteAsync, which validates
            // the command against the config before dispatching.
            return await commandExecutor.ExecuteAsync("Add", command);
        }
        /// <summary> Подсхема команды 'Snapshots.Add' </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "Add");

        /// <summary> Подсхема результата команды 'Snapshots.Add' </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
    #endregion SnapshotAddCommandHandler

    #region SnapshotAddListCommandHandler

    /// <summary>
    /// Same forwarding pattern as Snapshots.Add, for the "AddList" action; the command is expected
    /// to carry its items in "Models".
    /// </summary>
    [Command("Snapshots.AddList")]
    public class SnapshotAddListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public SnapshotAddListCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // Same lookup and failure as in the other handlers: a missing model throws
            // "ModelNotLoaded".
            var commandExecutor = _manager.GetService("Snapshot")
                ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'Snapshot' не загружена в рантайме");

            // "AddList" must match the executor's case name exactly, since the switch compares
            // strings with case.
            return await commandExecutor.ExecuteAsync("AddList", command);
        }
        /// <summary> Подсхема команды 'Snapshots.AddList' </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "AddList");

        /// <summary> Подсхема результата команды 'Snapshots.AddList' </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
    #endregion SnapshotAddListCommandHandler

    #region SnapshotDeleteCommandHandler

    /// <summary>
    /// Forwards to the "Delete" action, which in the shown executor removes one record by the
    /// command's "Id".
    /// </summary>
    [Command("Snapshots.Delete")]
    public class SnapshotDeleteCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public SnapshotDeleteCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var commandExecutor = _manager.GetService("Snapshot")
                ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'Snapshot' не загружена в рантайме");

            // The executor's Delete returns an empty JObject, so callers get no body on success.
            return await commandExecutor.ExecuteAsync("Delete", command);
        }
        /// <summary> Подсхема команды 'Snapshots.Delete' </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "Delete");

        /// <summary> Подсхема результата команды 'Snapshots.Delete' </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
    #endregion SnapshotDeleteCommandHandler

    #region SnapshotDeleteAllCommandHandler

    /// <summary>
    /// Forwards to "DeleteAll", which removes every record of the model.
    /// </summary>
    [Command("Snapshots.DeleteAll")]
    public class SnapshotDeleteAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public SnapshotDeleteAllCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var commandExecutor = _manager.GetService("Snapshot")
                ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'Snapshot' не загружена в рантайме");

            // Delete actions return an empty JObject, which is why this handler declares no result
            // schema.
            return await commandExecutor.ExecuteAsync("DeleteAll", command);
        }
        /// <summary> Подсхема команды 'Snapshots.DeleteAll' </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "DeleteAll");

        /// <summary> Подсхема результата команды 'Snapshots.DeleteAll' </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
    #endregion SnapshotDeleteAllCommandHandler

    #region SnapshotDeleteListCommandHandler

    /// <summary>
    /// Forwards to "DeleteList"; the command's "Ids" array lists the records to remove.
    /// </summary>
    [Command("Snapshots.DeleteList")]
    public class SnapshotDeleteListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public SnapshotDeleteListCommandHandler(ICRUDServiceManager manager) : base(SnapshotConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var commandExecutor = _manager.GetService("Snapshot")
                ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'Snapshot' не загружена в рантайме");

            // Each element of "Ids" is read as a long by the executor.
            return await commandExecutor.ExecuteAsync("DeleteList", command);
        }
        /// <summary> Подсхема команды 'Snapshots.DeleteList' </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "DeleteList");

        /// <summary> Подсхема результата команды 'Snapshots.DeleteList' </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
    #endregion SnapshotDeleteListCommandHandler
}
