/*
 * Six handlers, each bound by its attribute to an internal "CRUDModels.*" command, pass the raw
 * JSON command to the CRUD service registered under "CRUDModel" and return that service's JSON
 * reply unchanged. The handler asks the injected manager for the service on every call, not once
 * at construction, so each call uses whatever the manager holds at that moment. If the lookup
 * returns null, the call throws a SALCommandException with code "ModelNotLoaded" before any
 * operation runs. Command schemas are built from the model config given to the base class, and no
 * result schema is declared.
 */
using System.Threading.Tasks;
using CRUD.Core;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using CRUD.Models.CRUDModel;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.CRUDModel
{
    /// <summary>
    /// The attribute's name is the command key callers use, and "Delete" below is the operation
    /// name sent to the service; the two are kept in step by hand.
    /// </summary>
    [Command("CRUDModels.Delete", Exposure.Internal)]
    public class CRUDModelDeleteCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        /// <summary>
        /// Source of the runtime service; it is read on each Handle call, never stored as a service
        /// reference.
        /// </summary>
        private readonly ICRUDServiceManager _manager;

        /// <summary>
        /// CRUDModelConfig.Value is passed to the base class, which supplies the _config field read
        /// by GetCommandSchema.
        /// </summary>
        public CRUDModelDeleteCommandHandler(ICRUDServiceManager manager) : base(CRUDModelConfig.Value) { _manager = manager; }

        /// <summary>
        /// The null check comes before ExecuteAsync, so a missing model fails with a named error
        /// instead of a NullReferenceException.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService("CRUDModel")
                        ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'CRUDModel' не загружена в рантайме")
                     ).ExecuteAsync("Delete", command);

        /// <summary>
        /// The command schema is the "Delete" slice of the shared model config, matching the
        /// operation passed to ExecuteAsync.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Delete");
        /// <summary>
        /// Null here means no result schema is declared for this command.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;

    }

    /// <summary>
    /// Same dispatch as the Delete handler, with the operation "DeleteAll".
    /// </summary>
    [Command("CRUDModels.DeleteAll", Exposure.Internal)]
    public class CRUDModelDeleteAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public CRUDModelDeleteAllCommandHandler(ICRUDServiceManager manager) : base(CRUDModelConfig.Value) { _manager = manager; }

        /// <summary>
        /// The command object is forwarded as is, so the service interprets its fields.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService("CRUDModel")
                        ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'CRUDModel' не загружена в рантайме")
                     ).ExecuteAsync("DeleteAll", command);

        /// <summary>
        /// The schema key is "DeleteAll", the same string sent to ExecuteAsync; renaming one
        /// without the other breaks the match.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "DeleteAll");
        public PropertyConfig[] GetResultSchema(string commandName) => null;

    }

    /// <summary>
    /// Same dispatch, operation "DeleteList".
    /// </summary>
    [Command("CRUDModels.DeleteList", Exposure.Internal)]
    public class CRUDModelDeleteListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public CRUDModelDeleteListCommandHandler(ICRUDServiceManager manager) : base(CRUDModelConfig.Value) { _manager = manager; }

        /// <summary>
        /// Missing service gives the "ModelNotLoaded" error, as in the other handlers.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService("CRUDModel")
                        ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'CRUDModel' не загружена в рантайме")
                     ).ExecuteAsync("DeleteList", command);

        /// <summary>
        /// The schema comes from the "DeleteList" entry of the config.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "DeleteList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;

    }

    /// <summary>
    /// Same dispatch, operation "Get".
    /// </summary>
    [Command("CRUDModels.Get", Exposure.Internal)]
    public class CRUDModelGetCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public CRUDModelGetCommandHandler(ICRUDServiceManager manager) : base(CRUDModelConfig.Value) { _manager = manager; }

        /// <summary>
        /// The service's JObject result is returned directly as the command reply.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService("CRUDModel")
                        ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'CRUDModel' не загружена в рантайме")
                     ).ExecuteAsync("Get", command);

        /// <summary>
        /// The schema comes from the "Get" entry of the shared config.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Get");
        public PropertyConfig[] GetResultSchema(string commandName) => null;

    }

    /// <summary>
    /// Same dispatch, operation "GetAll".
    /// </summary>
    [Command("CRUDModels.GetAll", Exposure.Internal)]
    public class CRUDModelGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public CRUDModelGetAllCommandHandler(ICRUDServiceManager manager) : base(CRUDModelConfig.Value) { _manager = manager; }

        /// <summary>
        /// The awaited task is the service's ExecuteAsync("GetAll", command).
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService("CRUDModel")
                        ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'CRUDModel' не загружена в рантайме")
                     ).ExecuteAsync("GetAll", command);

        /// <summary>
        /// The schema comes from the "GetAll" entry.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetAll");
        public PropertyConfig[] GetResultSchema(string commandName) => null;

    }

    /// <summary>
    /// Same dispatch, operation "GetList".
    /// </summary>
    [Command("CRUDModels.GetList", Exposure.Internal)]
    public class CRUDModelGetListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public CRUDModelGetListCommandHandler(ICRUDServiceManager manager) : base(CRUDModelConfig.Value) { _manager = manager; }

        /// <summary>
        /// As in the other handlers, the context argument is not passed to the service.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService("CRUDModel")
                        ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'CRUDModel' не загружена в рантайме")
                     ).ExecuteAsync("GetList", command);

        /// <summary>
        /// The schema comes from the "GetList" entry of the config.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetList");
        /// <summary>
        /// Like every handler here, it declares no result schema.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;

    }

}
