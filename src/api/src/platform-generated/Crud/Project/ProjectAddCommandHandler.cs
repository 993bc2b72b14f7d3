/*
 * Handles the "Projects.Add" command by looking up the runtime CRUD service registered under the
 * Project model name and passing the raw JSON command to that service's "Add" action, whose
 * JObject is returned unchanged. The command schema comes from the Project config's "Add" entry,
 * and no result schema is published.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using SAL.Abstractions;
using Newtonsoft.Json.Linq;
using SAL.Schema;

namespace CRUD.Models.Project
{
	[Command("Projects.Add")]
	public class ProjectAddCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
	{
		private readonly ICRUDServiceManager _manager;

		public ProjectAddCommandHandler(ICRUDServiceManager manager) : base(ProjectConfig.Value)
		{
			this._manager = manager;
		}

		public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
		{
			// The service is looked up on every call, so a Project model that is not loaded
			// surfaces as a ModelNotLoaded SALCommandException when a request arrives, not when
			// the handler is built.
			var service = _manager.GetService(nameof(Project)) ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель '{nameof(Project)}' не загружена в рантайме");
			return await service.ExecuteAsync("Add", command);
		}

		public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Add");

		public PropertyConfig[] GetResultSchema(string commandName) => null;
	}
}
