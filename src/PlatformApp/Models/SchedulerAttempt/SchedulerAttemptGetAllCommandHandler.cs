/*
 * Serves the SchedulerAttempts.GetAll command by looking up the SchedulerAttempt CRUD service from
 * the manager at call time. It forwards the command body to that service's ExecuteAsync under the
 * name GetAll. The command schema comes from _config through CommandSchemas.Of, and no result
 * schema is supplied.
 */
using System.Threading.Tasks;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.SchedulerAttempt;

/// <summary>
/// Обработчик SAL-команды SchedulerAttempts.GetAll — диспатч через CRUD-слой модели
/// CRUD-команда Получить все попытки запуска.
/// </summary>
[Command("SchedulerAttempts.GetAll")]
public class SchedulerAttemptGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;
	
	public SchedulerAttemptGetAllCommandHandler(ICRUDServiceManager manager) : base(SchedulerAttemptConfig.Value)
    {
    _manager = manager;
    }
	
	public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
	{
	// The service is resolved on every call, and a missing service raises ModelNotLoaded instead
	// of a null dereference.
	return await (_manager.GetService("SchedulerAttempt") 
			?? throw new SALCommandException("ModelNotLoaded",
			   $"CRUD-модель 'SchedulerAttempt' не загружена в рантайме")).ExecuteAsync("GetAll", command);
	}
	
	public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetAll");
	public PropertyConfig[] GetResultSchema(string commandName) => null;
}
