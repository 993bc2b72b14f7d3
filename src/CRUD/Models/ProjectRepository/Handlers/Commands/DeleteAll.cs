/*
 * Hands 'ProjectRepositories.DeleteAll' to the "ProjectRepository" runtime service as the
 * "DeleteAll" operation without inspecting the payload, and exposes the matching input schema from
 * the model config.
 */
using SAL.Abstractions;
using CRUD.Core.Syntax.Common;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Schema;
using CRUD.Core.Definitions;

namespace CRUD.Models.ProjectRepository
{
    /// <summary>Класс команды 'ProjectRepositories.DeleteAll'</summary>
    [Command("ProjectRepositories.DeleteAll")]
    public class ProjectRepositoryDeleteAllCommandHandler: BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        
        public ProjectRepositoryDeleteAllCommandHandler(ICRUDServiceManager manager) : base(ProjectRepositoryConfig.Value) 
		{
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context) 
		{
            // Fails with "ModelNotLoaded" when the manager has no "ProjectRepository" service;
            // otherwise the JSON from ExecuteAsync is returned as is.
            return await (_manager.GetService("ProjectRepository") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'ProjectRepository' не загружена в рантайме")).ExecuteAsync("DeleteAll", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "DeleteAll");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            // No result schema is declared here, so callers receive null.
            return null;
        }
    }
}
