/*
 * Turns JSON command payloads for the BackProcessHandler model into calls on a generic CRUD
 * repository keyed by long ids. ExecuteAsync routes a command name to one of fourteen methods;
 * each reads its arguments from the JObject, calls the matching repository method and wraps the
 * outcome in a new JObject, usually under ReturnValue. The only state is the injected repository,
 * which no method changes, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Npgsql;
using Microsoft.EntityFrameworkCore;
using SAL.Infrastructure;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Conditions;
using SAL.CRUD.Core.Implementations.Mappers;
using Newtonsoft.Json.Linq;
using SAL.ProcessHandler.Core;
using SAL.API;

namespace CRUD.BackProcessHandler
{
	public class BackProcessHandlerCRUDCommandExecutor : ICRUDCommandExecutor
	{
		/// <summary>
		/// Repository that every method except ConfigAsync delegates to, working on JObject models
		/// with long ids.
		/// </summary>
		private readonly ICRUDSimpleRepository<JObject, BackProcessHandlerEntity, long> repository;

		public BackProcessHandlerCRUDCommandExecutor(
			ICRUDSimpleRepository<JObject, BackProcessHandlerEntity, long> repository
		)
		{
			this.repository = repository;
		}

		/// <summary>
		/// Not itself async, so an unknown command name throws at call time instead of returning a
		/// faulted task; errors inside the chosen method surface through the returned task.
		/// </summary>
		public Task<JObject> ExecuteAsync(string commandName, JObject command)
		{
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
				_ => throw SalError.CreateException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'BackProcessHandler'")
			};
		}

		public async Task<JObject> AddAsync(JObject command)
		{
			// When ReturnProperties is absent the cast yields null and null is passed on; if it is
			// present but not a JSON array, the cast throws InvalidCastException.
			var returnProperties = ((JArray)command["ReturnProperties"])?.Select(x => x.Value<string>()).ToArray();

			// Builds a fresh object with only the listed fields, so any other keys in the command,
			// including Id, are dropped before insertion. A missing SaveCompleted or SaveManual
			// becomes false, while other missing fields become null.
			return JObject.FromObject(new
			{
				ReturnValue = await repository.AddAsync(
					JObject.FromObject(new
					{
						Layer = command.Value<string?>("Layer"),
						ServiceType = command.Value<string?>("ServiceType"),
						CommandName = command.Value<string?>("CommandName"),
						ProcessName = command.Value<string?>("ProcessName"),
						Priority = command.Value<int?>("Priority"),
						HandlerType = command.Value<string?>("HandlerType"),
						NextProcess = command.Value<long?>("NextProcess"),
						SaveCompleted = command.Value<bool>("SaveCompleted"),
						SaveManual = command.Value<bool>("SaveManual"),
						CommandDto = command.Value<JArray?>("CommandDto"),
						ResultDto = command.Value<JArray?>("ResultDto"),
					})!,
					returnProperties
				)
			});
		}

		/// <summary>
		/// Same field filtering as AddAsync, applied to each element of the Models array; the
		/// command must contain Models, or the Select on a null array throws.
		/// </summary>
		public async Task<JObject> AddListAsync(JObject command)
		{
			var returnProperties = ((JArray)command["ReturnProperties"])?.Select(x => x.Value<string>()).ToArray();

			return JObject.FromObject(new
			{
				ReturnValue = await repository.AddListAsync(
					((JArray)command["Models"]).Select(x => JObject.FromObject(new
					{
						Layer = x.Value<string?>("Layer"),
						ServiceType = x.Value<string?>("ServiceType"),
						CommandName = x.Value<string?>("CommandName"),
						ProcessName = x.Value<string?>("ProcessName"),
						Priority = x.Value<int?>("Priority"),
						HandlerType = x.Value<string?>("HandlerType"),
						NextProcess = x.Value<long?>("NextProcess"),
						SaveCompleted = x.Value<bool>("SaveCompleted"),
						SaveManual = x.Value<bool>("SaveManual"),
						CommandDto = x.Value<JArray?>("CommandDto"),
						ResultDto = x.Value<JArray?>("ResultDto"),
					})).ToArray()!,
					returnProperties
				)
			});
		}

		public async Task<JObject> GetAsync(JObject command)
		{
			var returnProperties = ((JArray)command["ReturnProperties"])?.Select(x => x.Value<string>()).ToArray();

			return JObject.FromObject(new
			{
				ReturnValue = await repository.GetAsync(
					command.Value<long>("Id"),
					returnProperties
				)
			});
		}

		public async Task<JObject> GetAllAsync(JObject command)
		{
			var returnProperties = ((JArray)command["ReturnProperties"])?.Select(x => x.Value<string>()).ToArray();

			// A present Limit selects the overload that takes a row limit; without it the
			// repository's unlimited overload is used.
			var result = command.Value<int?>("Limit") is { } limit
				? await repository.GetAllAsync(limit, returnProperties)
				: await repository.GetAllAsync(returnProperties);

			return JObject.FromObject(new
			{
				ReturnValue = result
			});
		}

		public async Task<JObject> GetListAsync(JObject command)
		{
			var returnProperties = ((JArray)command["ReturnProperties"])?.Select(x => x.Value<string>()).ToArray();

			return JObject.FromObject(new
			{
				ReturnValue = await repository.GetListAsync(
					((JArray)command["Ids"]).Select(x => x.Value<long>()).ToArray()!,
					returnProperties
				)
			});
		}

		public async Task<JObject> UpdateAsync(JObject command)
		{
			var returnProperties = ((JArray)command["ReturnProperties"])?.Select(x => x.Value<string>()).ToArray();

			// Unlike AddAsync, the whole Model object is passed to the repository unfiltered, and
			// the id to update is read from the model itself.
			var model = (JObject)command["Model"];

			return JObject.FromObject(new
			{
				ReturnValue = await repository.UpdateAsync(
					model.Value<long>("Id"),
					model,
					returnProperties
				)
			});
		}

		public async Task<JObject> UpdateListAsync(JObject command)
		{
			var returnProperties = ((JArray)command["ReturnProperties"])?.Select(x => x.Value<string>()).ToArray();

			// The cast works because JArray enumerates JTokens; Cast then throws if any element of
			// Models is not a JSON object.
			var models = ((IEnumerable<object>)command["Models"]).Cast<JObject>().ToArray();
			// ids[i] is taken from models[i], so both arrays stay in the same order when handed to
			// UpdateListAsync.
			var ids = models.Select(x => x.Value<long>("Id")).ToArray();

			return JObject.FromObject(new
			{
				ReturnValue = await repository.UpdateListAsync(
					ids,
					models!,
					returnProperties
				)
			});
		}

		public async Task<JObject> DeleteAsync(JObject command)
		{
			await repository.DeleteAsync(command.Value<long>("Id"));

			// Delete commands return an empty object instead of a ReturnValue.
			return new JObject();
		}

		public async Task<JObject> DeleteListAsync(JObject command)
		{
			await repository.DeleteListAsync(((JArray)command["Ids"]!).Select(x => x.Value<long>()).ToArray());

			return new JObject();
		}

		/// <summary>
		/// The command payload is ignored; the whole repository is cleared.
		/// </summary>
		public async Task<JObject> DeleteAllAsync(JObject command)
		{
			await repository.DeleteAllAsync();

			return new JObject();
		}

		public async Task<JObject> QueryFilterAsync(JObject command)
		{
			var returnProperties = ((JArray)command["ReturnProperties"])?.Select(x => x.Value<string>()).ToArray();

			// Missing arguments get defaults: an empty condition group for Filter, null OrderBy,
			// Limit 100 and Offset 0, so a bare command asks for up to 100 matching rows starting
			// at the first.
			var (models, totalCount) = await repository.QueryFilterAsync(
				command["Filter"]?.ToObject<JConditionGroup?>() ?? new(),
				command["OrderBy"]?.ToObject<OrderBy>(),
				(int?)command.Value<int?>("Limit") ?? 100,
				(int?)command.Value<int?>("Offset") ?? 0,
				returnProperties
			);

			// Returns Models and TotalCount instead of ReturnValue, letting a caller page with
			// Offset and Limit against the total.
			return JObject.FromObject(new
			{
				Models = models!,
				TotalCount = totalCount,
			});
		}

		/// <summary>
		/// Default falls back to false when absent and is handed to the repository together with
		/// the filter and order.
		/// </summary>
		public async Task<JObject> QueryFilterFirstAsync(JObject command)
		{
			var returnProperties = ((JArray)command["ReturnProperties"])?.Select(x => x.Value<string>()).ToArray();

			return JObject.FromObject(new
			{
				ReturnValue = await repository.QueryFilterFirstAsync(
					command["Filter"]?.ToObject<JConditionGroup?>() ?? new(),
					command["OrderBy"]?.ToObject<OrderBy>(),
					(bool?)command.Value<bool?>("Default") ?? false,
					returnProperties
				)
			});
		}

		/// <summary>
		/// Like QueryFilterFirstAsync but without an OrderBy argument.
		/// </summary>
		public async Task<JObject> QueryFilterSingleAsync(JObject command)
		{
			var returnProperties = ((JArray)command["ReturnProperties"])?.Select(x => x.Value<string>()).ToArray();

			return JObject.FromObject(new
			{
				ReturnValue = await repository.QueryFilterSingleAsync(
					command["Filter"]?.ToObject<JConditionGroup?>() ?? new(),
					(bool?)command.Value<bool?>("Default") ?? false,
					returnProperties
				)
			});
		}

		public async Task<JObject> ConfigAsync(JObject command)
		{
			// Awaits a completed task only to keep the async signature; the command is ignored and
			// the shared static config is serialized.
			await Task.CompletedTask;

			return JObject.FromObject(BackProcessHandlerConfig.Value);
		}
	}
}
