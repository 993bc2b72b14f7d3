/*
 * Handles SchedulerAttempts.Get by forwarding the raw command, unchanged, to the SchedulerAttempt
 * CRUD service under the name Get. The incoming commandName is not passed on, so the service
 * always receives Get. The command schema is built from _config for Get.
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
/// Обработчик SAL-команды SchedulerAttempts.Get — диспатч через CRUD-слой модели
/// CRUD-команда Получить одну попытку запуска по ключу.
/// </summary>
[Command("SchedulerAttempts.Get")]
public class SchedulerAttemptGetCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;
	
	public SchedulerAttemptGetCommandHandler(ICRUDServiceManager manager) : base(SchedulerAttemptConfig.Value)
    {
    _manager = manager;
    }
	
	public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
	{
	// A null result from GetService becomes a ModelNotLoaded SALCommandException before
	// ExecuteAsync is reached.
	return await (_manager.GetService("SchedulerAttempt") 
			?? throw new SALCommandException("ModelNotLoaded",
			   $"CRUD-модель 'SchedulerAttempt' не загружена в рантайме")).ExecuteAsync("Get", command);
	}
	
	public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Get");
	/// <summary>
	/// Returns null for every command name, so this handler publishes no result schema.
	/// </summary>
	public PropertyConfig[] GetResultSchema(string commandName) => null;
}
