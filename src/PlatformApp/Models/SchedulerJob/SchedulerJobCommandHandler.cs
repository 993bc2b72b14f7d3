/*
 * Routes SchedulerJobs.QueryFilterSingle to the SchedulerJob CRUD service, passing the command
 * body through as QueryFilterSingle whatever commandName arrives. The base class is built from
 * SchedulerJobConfig.Value, and the command schema comes from _config for QueryFilterSingle.
 */
using System.Threading.Tasks;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.SchedulerJob;

/// <summary>
/// Обработчик SAL-команды SchedulerJobs.QueryFilterSingle — диспатч через CRUD-слой модели
/// CRUD-команда QueryFilterSingle — одна запись по фильтру.
/// </summary>
[Command("SchedulerJobs.QueryFilterSingle")]
public class SchedulerJobQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;
	
	public SchedulerJobQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(SchedulerJobConfig.Value)
    {
    _manager = manager;
    }
	
	public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
	{
	// The service is looked up by model name on each call, and if it is not loaded, ModelNotLoaded
	// is thrown.
	return await (_manager.GetService("SchedulerJob") 
			?? throw new SALCommandException("ModelNotLoaded",
			   $"CRUD-модель 'SchedulerJob' не загружена в рантайме")).ExecuteAsync("QueryFilterSingle", command);
	}
	
	public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterSingle");
	/// <summary>
	/// No result schema is provided for any command name.
	/// </summary>
	public PropertyConfig[] GetResultSchema(string commandName) => null;
}
