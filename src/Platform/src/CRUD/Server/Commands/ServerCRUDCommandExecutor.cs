/*
 * Maps the CRUD command names for the Server model onto calls to one injected repository.
 * ExecuteAsync picks a method by exact name. Each method reads its own keys from the command
 * JObject, such as ReturnProperties, Id, Ids, Model, Models, Filter, OrderBy, Limit and Offset,
 * and turns them into repository arguments. Replies are new JObjects: single records go under the
 * key model, lists under models, filtered pages also carry totalCount, and deletes return an empty
 * object.
 */
using Autofac;
using CRUD.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Conditions;
using SAL.CRUD.Core.Syntax.Common;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace CRUD.Server
{
	public class ServerCRUDCommandExecutor : ICRUDCommandExecutor
	{
		/// <summary>
		/// Every command method goes through this repository, and the class keeps no other state
		/// between calls.
		/// </summary>
		private readonly ICRUDDapperSimpleRepository<JObject, ServerEntity, long> repository;

		public ServerCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, ServerEntity, long> repository)
		{
			this.repository = repository;
		}

		public Task<JObject> ExecuteAsync(string commandName, JObject command)
		{
			// ExecuteAsync is not itself async, so an unknown name throws here synchronously
			// rather than returning a faulted task. Matching is case-sensitive, so "add" also
			// falls to the default arm.
			return commandName switch
			{
				"Add" => AddAsync(command),
				"AddList" => AddListAsync(command),
				"Delete" => DeleteAsync(command),
				"DeleteAll" => DeleteAllAsync(command),
				"DeleteList" => DeleteListAsync(command),
				"Get" => GetAsync(command),
				"GetAll" => GetAllAsync(command),
				"GetList" => GetListAsync(command),
				"QueryFilter" => QueryFilterAsync(command),
				"QueryFilterFirst" => QueryFilterFirstAsync(command),
				"QueryFilterSingle" => QueryFilterSingleAsync(command),
				"Update" => UpdateAsync(command),
				"UpdateList" => UpdateListAsync(command),
				"Config" => ConfigAsync(command),
				_ => throw SalError.CreateException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'Server'")
			};
		}

		public async Task<JObject> AddAsync(JObject command)
		{
			// ReturnProperties is optional. When the key is absent this stays null and the
			// repository receives null; otherwise each array element is read as a string. The same
			// pattern repeats in the other methods.
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// Only Name, Address, Description, CreatedAt and UpdatedAt are copied into the new
			// record. Any other key in the command, Id included, is dropped, and a missing key
			// becomes null.
			var model = await repository.AddAsync(JObject.FromObject(new { Name = command.Value<string?>("Name"), Address = command.Value<string?>("Address"), Description = command.Value<string?>("Description"), CreatedAt = command.Value<DateTime?>("CreatedAt"), UpdatedAt = command.Value<DateTime?>("UpdatedAt") }), returnProperties);
			return JObject.FromObject(new { model });
		}

		public async Task<JObject> AddListAsync(JObject command)
		{
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// Each element of Models gets the same five-field copy as AddAsync, in the original
			// array order.
			var models = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new { Name = x.Value<string?>("Name"), Address = x.Value<string?>("Address"), Description = x.Value<string?>("Description"), CreatedAt = x.Value<DateTime?>("CreatedAt"), UpdatedAt = x.Value<DateTime?>("UpdatedAt") })).ToArray(), returnProperties);
			return JObject.FromObject(new { models });
		}

		public async Task<JObject> GetAsync(JObject command)
		{
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			var model = await repository.GetAsync(command.Value<long>("Id"), returnProperties);
			return JObject.FromObject(new { model });
		}

		public async Task<JObject> GetAllAsync(JObject command)
		{
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			var limit = command.Value<int?>("Limit");
			// A present Limit, for example 50, picks the limited overload; without it the
			// unlimited overload is called.
			var models = limit.HasValue ? await repository.GetAllAsync(limit.Value, returnProperties) : await repository.GetAllAsync(returnProperties);
			return JObject.FromObject(new { models });
		}

		public async Task<JObject> GetListAsync(JObject command)
		{
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			var models = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), returnProperties);
			return JObject.FromObject(new { models });
		}

		public async Task<JObject> UpdateAsync(JObject command)
		{
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// Unlike AddAsync, the whole Model object is passed on, with Id and any extra keys.
			// The Id to update is read from inside Model, not from the command's top level.
			var model = (JObject)command["Model"];
			var checkModel = await repository.UpdateAsync(model.Value<long>("Id"), model, returnProperties);
			return JObject.FromObject(new { model = checkModel });
		}

		public async Task<JObject> UpdateListAsync(JObject command)
		{
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			var models = command["Models"].Cast<JObject>().ToArray();
			// ids[i] is taken from models[i], so the two arrays stay aligned by position.
			var ids = models.Select(x => x.Value<long>("Id")).ToArray();
			var checkModels = await repository.UpdateListAsync(ids, models, returnProperties);
			return JObject.FromObject(new { models = checkModels });
		}

		public async Task<JObject> DeleteAsync(JObject command)
		{
			await repository.DeleteAsync(command.Value<long>("Id"));
			// Deletes report success with an empty object because there is no record to return.
			return new JObject();
		}

		public async Task<JObject> DeleteListAsync(JObject command)
		{
			await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray());
			return new JObject();
		}

		public async Task<JObject> DeleteAllAsync(JObject command)
		{
			await repository.DeleteAllAsync();
			return new JObject();
		}

		public async Task<JObject> QueryFilterAsync(JObject command)
		{
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// Missing keys fall back to an empty ConditionGroup, no ordering, Limit 100 and Offset
			// 0. For example, {"Limit":20,"Offset":40} asks for 20 records after the first 40.
			var (models, totalCount) = await repository.QueryFilterAsync(command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup(), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, returnProperties);
			return JObject.FromObject(new { models, totalCount });
		}

		public async Task<JObject> QueryFilterFirstAsync(JObject command)
		{
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// Default is false when absent and is passed to the repository as is.
			var model = await repository.QueryFilterFirstAsync(command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup(), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<bool?>("Default") ?? false, returnProperties);
			return JObject.FromObject(new { model });
		}

		public async Task<JObject> QueryFilterSingleAsync(JObject command)
		{
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			// Uses the same defaults as QueryFilterFirstAsync, but no OrderBy is read.
			var model = await repository.QueryFilterSingleAsync(command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup(), command.Value<bool?>("Default") ?? false, returnProperties);
			return JObject.FromObject(new { model });
		}

		public async Task<JObject> QuerySqlAsync(JObject command)
		{
			var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
			var models = await repository.QuerySqlAsync(command.Value<string>("Query"), returnProperties);
			return JObject.FromObject(new { models });
		}

		public async Task<JObject> ConfigAsync(JObject command)
		{
			// The command is ignored, and the reply is ServerConfig.Value serialized.
			return JObject.FromObject(ServerConfig.Value);
		}
	}
}
