/*
 * Serves the "ProjectLayers.GetAll" command by handing its JSON payload to the runtime CRUD
 * service named "ProjectLayer" and awaiting that service's "GetAll" operation. The constructor
 * passes ProjectLayerConfig.Value to the validation base class, and the schema is built from that
 * same configuration.
 */
namespace CRUD.Models.ProjectLayer
{
    [SAL.Abstractions.Command("ProjectLayers.GetAll", SAL.Abstractions.Exposure.CMD_EXPOSURE_ALL)]
    public class ProjectLayerGetAllCommandHandler : CRUD.Core.Implementations.Validation.BaseModelValidation, SAL.Abstractions.IRawCommandHandler, SAL.Schema.ICommandSchemaProvider
    {
        private readonly CRUD.Core.Definitions.ICRUDServiceManager _manager;

        public ProjectLayerGetAllCommandHandler(CRUD.Core.Definitions.ICRUDServiceManager manager) : base(ProjectLayerConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// The service is resolved per call, not once at construction. If the manager returns null,
        /// SALCommandException "ModelNotLoaded" is thrown; otherwise the JObject result of "GetAll"
        /// is returned as is.
        /// </summary>
        public async System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JObject> Handle(string commandName, Newtonsoft.Json.Linq.JObject command, SAL.Abstractions.SALContext context)
            => await (_manager.GetService("ProjectLayer") ?? throw new SAL.Abstractions.SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectLayer' не загружена в рантайме", null, null)).ExecuteAsync("GetAll", command);

        /// <summary>
        /// The "GetAll" key matches the operation name passed to ExecuteAsync, so the schema
        /// describes the operation that actually runs.
        /// </summary>
        public SAL.Schema.PropertyConfig[] GetCommandSchema(string commandName)
            => CRUD.Core.Syntax.Common.CommandSchemas.Of(_config, "GetAll");

        public SAL.Schema.PropertyConfig[] GetResultSchema(string commandName)
            => null;
    }
}
