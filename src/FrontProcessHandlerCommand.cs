/*
 * Maps CRUD command names onto calls to a repository of FrontProcessHandlerEntity records keyed by
 * long ids, and wraps each repository result in a JObject. ExecuteAsync is the single entry point.
 * Each branch reads its inputs straight from the command JSON, passes an optional ReturnProperties
 * string list through to the repository, and returns an object holding Entity or Entities, or an
 * empty object. The repository is the only state, and every call shares it.
 */
using Newtonsoft.Json.Linq;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;

namespace CRUD.FrontProcessHandler
{
	public class FrontProcessHandlerCRUDCommandExecutor : ICRUDCommandExecutor
	{
		private readonly ICRUDSimpleRepository<JObject, FrontProcessHandlerEntity, long> repository;
		
		public FrontProcessHandlerCRUDCommandExecutor(ICRUDSimpleRepository<JObject, FrontProcessHandlerEntity, long> repository)
		{
			this.repository = repository;
		}

		public Task<JObject> ExecuteAsync(string commandName, JObject command)
		{
			// ExecuteAsync is not async, so an unknown name throws HandlerNotConfigured directly
			// from the call rather than through a faulted task.
			return commandName switch
			{
				@"Add" => AddAsync(command),
				@"AddList" => AddListAsync(command),
				@"Delete" => DeleteAsync(command),
				@"DeleteAll" => DeleteAllAsync(command),
				@"DeleteList" => DeleteListAsync(command),
				@"Get" => GetAsync(command),
				@"GetAll" => GetAllAsync(command),
				@"GetList" => GetListAsync(command),
				@"QueryFilter" => QueryFilterAsync(command),
				@"QueryFilterFirst" => QueryFilterFirstAsync(command),
				@"QueryFilterSingle" => QueryFilterSingleAsync(command),
				@"Update" => UpdateAsync(command),
				@"UpdateList" => UpdateListAsync(command),
				@"Config" => ConfigAsync(command),
				_ => throw SalError.CreateException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'FrontProcessHandler'")
			};
		}

		public async Task<JObject> AddAsync(JObject command)
		{
			// ReturnProperties is optional. When it is absent, the null-conditional chain passes
			// null to the repository.
			var returnProperties = (command[@"ReturnProperties"])?.Select(x => x.Value<string>())?.ToArray();

			// Only these thirteen fields are copied into the new record; any other property in the
			// command, including an Id, is dropped. An absent Priority or NextProcess becomes
			// null, and an absent SaveCompleted or SaveManual becomes false.
			return JObject.FromObject(new { Entity = await repository.AddAsync(JObject.FromObject(new { Layer = command.Value<string>(@"Layer"), ApiUrl = command.Value<string>(@"ApiUrl"), Operation = command.Value<string>(@"Operation"), Method = command.Value<string>(@"Method"), ApiVersion = command.Value<string>(@"ApiVersion"), ProcessName = command.Value<string>(@"ProcessName"), Priority = command.Value<int?>(@"Priority"), HandlerType = command.Value<string>(@"HandlerType"), NextProcess = command.Value<long?>(@"NextProcess"), SaveCompleted = command.Value<bool>(@"SaveCompleted"), SaveManual = command.Value<bool>(@"SaveManual"), CommandDto = command.Value<JArray>(@"CommandDto"), ResultDto = command.Value<JArray>(@"ResultDto") }), returnProperties: returnProperties) });
		}

		public async Task<JObject> AddListAsync(JObject command)
		{
			var returnProperties = (command[@"ReturnProperties"])?.Select(x => x.Value<string>())?.ToArray();

			// Each element of Models is reduced to the same field set as in AddAsync. Models must
			// be present, because Select on a missing token throws.
			return JObject.FromObject(new { Entities = await repository.AddListAsync(command[@"Models"].Select(x => JObject.FromObject(new { Layer = x.Value<string>(@"Layer"), ApiUrl = x.Value<string>(@"ApiUrl"), Operation = x.Value<string>(@"Operation"), Method = x.Value<string>(@"Method"), ApiVersion = x.Value<string>(@"ApiVersion"), ProcessName = x.Value<string>(@"ProcessName"), Priority = x.Value<int?>(@"Priority"), HandlerType = x.Value<string>(@"HandlerType"), NextProcess = x.Value<long?>(@"NextProcess"), SaveCompleted = x.Value<bool>(@"SaveCompleted"), SaveManual = x.Value<bool>(@"SaveManual"), CommandDto = x.Value<JArray>(@"CommandDto"), ResultDto = x.Value<JArray>(@"ResultDto") })).ToArray(), returnProperties: returnProperties) });
		}

		public async Task<JObject> GetAsync(JObject command)
		{
			var returnProperties = (command[@"ReturnProperties"])?.Select(x => x.Value<string>())?.ToArray();

			return JObject.FromObject(new { Entity = await repository.GetAsync(command.Value<long>(@"Id"), returnProperties: returnProperties) });
		}

		public async Task<JObject> GetAllAsync(JObject command)
		{
			var returnProperties = (command[@"ReturnProperties"])?.Select(x => x.Value<string>())?.ToArray();
			var limit = command.Value<int?>(@"Limit");
			// Without Limit, the repository's own default for GetAllAsync applies.
			IEnumerable<JObject> entities =
				limit.HasValue
					? await repository.GetAllAsync(limit: limit.Value, returnProperties: returnProperties)
					: await repository.GetAllAsync(returnProperties: returnProperties);

			return JObject.FromObject(new { Entities = entities });
		}

		public async Task<JObject> GetListAsync(JObject command)
		{
			var returnProperties = (command[@"ReturnProperties"])?.Select(x => x.Value<string>())?.ToArray();

			// Ids must be an array of numbers, each read as a long.
			return JObject.FromObject(new { Entities = await repository.GetListAsync(command[@"Ids"].Select(x => x.Value<long>()).ToArray(), returnProperties: returnProperties) });
		}

		public async Task<JObject> UpdateAsync(JObject command)
		{
			var returnProperties = (command[@"ReturnProperties"])?.Select(x => x.Value<string>())?.ToArray();
			// The Id is read from inside Model, and the whole Model, Id included, is passed on as
			// the update payload.
			var model = (JObject)command[@"Model"];

			return JObject.FromObject(new { Entity = await repository.UpdateAsync(model.Value<long>(@"Id"), model, returnProperties: returnProperties) });
		}

		public async Task<JObject> UpdateListAsync(JObject command)
		{
			var returnProperties = (command[@"ReturnProperties"])?.Select(x => x.Value<string>())?.ToArray();
			var models = command[@"Models"].Cast<JObject>().ToArray();
			// ids[i] belongs to models[i], so the two arrays are matched by position. Each Models
			// element must be an object, or Cast throws.
			var ids = models.Select(x => x.Value<long>(@"Id")).ToArray();

			return JObject.FromObject(new { Entities = await repository.UpdateListAsync(ids, models, returnProperties: returnProperties) });
		}

		public async Task<JObject> DeleteAsync(JObject command)
		{
			await repository.DeleteAsync(command.Value<long>(@"Id"));

			// Deletes carry no data back; the caller receives an empty object.
			return new JObject();
		}

		public async Task<JObject> DeleteListAsync(JObject command)
		{
			await repository.DeleteListAsync(command[@"Ids"].Select(x => x.Value<long>()).ToArray());

			return new JObject();
		}

		public async Task<JObject> DeleteAllAsync(JObject command)
		{
			// The command body is not read; every record is removed.
			await repository.DeleteAllAsync();

			return new JObject();
		}

		public async Task<JObject> QueryFilterAsync(JObject command)
		{
			var returnProperties = (command[@"ReturnProperties"])?.Select(x => x.Value<string>())?.ToArray();
			// An absent Filter becomes an empty condition group, and an absent OrderBy stays null.
			// Limit falls back to 100 and Offset to 0, so {"Limit":20} asks for the first 20
			// matches, and RecordsCount comes back from the repository alongside them.
			var (entities, recordsCount) = await repository.QueryFilterAsync(command[@"Filter"]?.ToObject<SAL.CRUD.Core.Implementations.Conditions.JConditionGroup>() ?? new SAL.CRUD.Core.Implementations.Conditions.JConditionGroup(), command[@"OrderBy"]?.ToObject<SAL.CRUD.Core.Implementations.Conditions.OrderBy>(), command.Value<int?>(@"Limit") ?? 100, command.Value<int?>(@"Offset") ?? 0, returnProperties: returnProperties );

			return JObject.FromObject(new { Entities = entities, RecordsCount = recordsCount });
		}

		public async Task<JObject> QueryFilterFirstAsync(JObject command)
		{
			var returnProperties = (command[@"ReturnProperties"])?.Select(x => x.Value<string>())?.ToArray();

			// Default falls back to false when absent. No Limit or Offset is read here.
			return JObject.FromObject(new { Entity = await repository.QueryFilterFirstAsync(command[@"Filter"]?.ToObject<SAL.CRUD.Core.Implementations.Conditions.JConditionGroup>() ?? new SAL.CRUD.Core.Implementations.Conditions.JConditionGroup(), command[@"OrderBy"]?.ToObject<SAL.CRUD.Core.Implementations.Conditions.OrderBy>(), command.Value<bool?>(@"Default") ?? false, returnProperties: returnProperties ) });
		}

		public async Task<JObject> QueryFilterSingleAsync(JObject command)
		{
			var returnProperties = (command[@"ReturnProperties"])?.Select(x => x.Value<string>())?.ToArray();

			// Unlike QueryFilterFirst, no OrderBy is read.
			return JObject.FromObject(new { Entity = await repository.QueryFilterSingleAsync(command[@"Filter"]?.ToObject<SAL.CRUD.Core.Implementations.Conditions.JConditionGroup>() ?? new SAL.CRUD.Core.Implementations.Conditions.JConditionGroup(), command.Value<bool?>(@"Default") ?? false, returnProperties: returnProperties ) });
		}

		public async Task<JObject> ConfigAsync(JObject command)
		{
			// Returns the same config object that the command handlers pass to their validation
			// base.
			return JObject.FromObject(FrontProcessHandlerConfig.Value);
		}
	}
}
