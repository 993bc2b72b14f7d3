/*
 * Routes each Project CRUD action by name to a repository of ProjectEntity keyed by long, after
 * passing the command to the base model validation. Each action reads its arguments from the raw
 * JObject, fills defaults for optional flags and paging, calls one repository method and wraps the
 * outcome as Result, as ResultList (with TotalCount for filtered queries) or as an empty object
 * for deletes. Config returns the model configuration itself, and any name outside the switch
 * raises HandlerNotConfigured.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;

using Newtonsoft.Json.Linq;

namespace CRUD.Models.Project
{
	/// <summary>Диспетчеризация всех CRUD‑действий модели «Project» по commandName.</summary>
	public class ProjectCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
	{
		private readonly ICRUDDapperSimpleRepository<JObject, ProjectEntity, long> repository;

		public ProjectCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, ProjectEntity, long> repository) : base(ProjectConfig.Value)
		{
			this.repository = repository;
		}

		public Task<JObject> ExecuteAsync(string commandName, JObject command)
		{
			// Validation is called with every action name, known or not, before the switch picks a
			// method, so it comes before any repository call.
			ValidateCommand(commandName, command);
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
				_ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'Project'")
			};
		}

		/// <summary>
		/// Only Name, Description, ProtectBranches, CreatedAt and UpdatedAt are copied into the new
		/// object, so other fields in the command, such as an Id, never reach the repository; an
		/// absent ProtectBranches becomes false, and an absent ReturnProperties is passed as null
		/// rather than as an empty array.
		/// </summary>
		public async Task<JObject> AddAsync(JObject command) => JObject.FromObject(new { Result = await repository.AddAsync(JObject.FromObject(new { Name = command.Value<string>("Name"), Description = command.Value<string>("Description"), ProtectBranches = command.Value<bool>("ProtectBranches"), CreatedAt = command.Value<DateTime?>("CreatedAt"), UpdatedAt = command.Value<DateTime?>("UpdatedAt") }), command["ReturnProperties"]?.Select(x => x.Value<string>() !).ToArray()) });

		/// <summary>
		/// Each entry of Models is reduced to the same five fields as in AddAsync, and the
		/// repository receives them as one array in their original order.
		/// </summary>
		public async Task<JObject> AddListAsync(JObject command) => JObject.FromObject(new { ResultList = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new { Name = x.Value<string>("Name"), Description = x.Value<string>("Description"), ProtectBranches = x.Value<bool>("ProtectBranches"), CreatedAt = x.Value<DateTime?>("CreatedAt"), UpdatedAt = x.Value<DateTime?>("UpdatedAt") })).ToArray(), command["ReturnProperties"]?.Select(x => x.Value<string>() !).ToArray()) });

		/// <summary>
		/// WithVersion defaults to false when it is missing or null, the same default used by every
		/// read and update action below.
		/// </summary>
		public async Task<JObject> GetAsync(JObject command) => JObject.FromObject(new { Result = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>() !).ToArray()) });

		/// <summary>
		/// A non-null Limit selects the limited overload, so {"Limit": 10} calls GetAllAsync(10,
		/// ...); with no Limit, or with Limit null, the overload without a limit is used.
		/// </summary>
		public async Task<JObject> GetAllAsync(JObject command) => JObject.FromObject(new { ResultList = command.Value<int?>("Limit") is int limit ? await repository.GetAllAsync(limit, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>() !).ToArray()) : await repository.GetAllAsync(command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>() !).ToArray()) });

		/// <summary>
		/// Ids is read as an array of longs in the given order, and the repository result is
		/// returned as ResultList.
		/// </summary>
		public async Task<JObject> GetListAsync(JObject command) => JObject.FromObject(new { ResultList = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>() !).ToArray()) });

		public async Task<JObject> UpdateAsync(JObject command)
		{
			// The model object is passed whole to the repository, and its own Id field picks the
			// row to update.
			var model = (JObject)command["Model"]!;
			// Increment, Filter and ExpectedVersion are optional tokens; a missing one is handed
			// to the options as null or as whatever FilterNode.From makes of a null token.
			var options = new UpdateOptions
			{
				Increment = (JObject?)command["Increment"],
				Filter = FilterNode.From(command["Filter"]),
				ExpectedVersion = command.Value<long?>("ExpectedVersion"),
				WithVersion = command.Value<bool?>("WithVersion") ?? false
			};
			return JObject.FromObject(new { Result = await repository.UpdateAsync(model.Value<long>("Id"), model, options, command["ReturnProperties"]?.Select(x => x.Value<string>() !).ToArray()) });
		}

		public async Task<JObject> UpdateListAsync(JObject command)
		{
			// Ids are taken from the models themselves, so ids[i] always belongs to models[i].
			var models = command["Models"].Cast<JObject>().ToArray();
			var ids = models.Select(x => x.Value<long>("Id")).ToArray();
			// JSON nulls are kept as null entries so positions stay aligned with Models: [3, null]
			// becomes {3, null}; when ExpectedVersions is absent the whole array is null.
			var expectedVersions = command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? (long?)null : x.Value<long>()).ToArray();
			return JObject.FromObject(new { ResultList = await repository.UpdateListAsync(ids, models, expectedVersions, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>() !).ToArray()) });
		}

		/// <summary>
		/// Delete actions return an empty JObject, so callers get no row data back.
		/// </summary>
		public async Task<JObject> DeleteAsync(JObject command) { await repository.DeleteAsync(command.Value<long>("Id")); return new(); }

		public async Task<JObject> DeleteListAsync(JObject command) { await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray()); return new(); }

		/// <summary>
		/// DeleteAll reads nothing from the command and removes rows through the repository with no
		/// filter.
		/// </summary>
		public async Task<JObject> DeleteAllAsync(JObject command) { await repository.DeleteAllAsync(); return new(); }

		public async Task<JObject> QueryFilterAsync(JObject command)
		{
			// Paging defaults to Limit 100 and Offset 0, so a command with only a Filter asks for
			// at most the first 100 matches; the total count from the repository is returned next
			// to the page.
			var (items, count) = await repository.QueryFilterAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>() !).ToArray());
			return JObject.FromObject(new { ResultList = items, TotalCount = count });
		}

		/// <summary>
		/// Default falls back to false; OrderBy, when present, is deserialized from the token, and
		/// a missing one is passed as null.
		/// </summary>
		public async Task<JObject> QueryFilterFirstAsync(JObject command) => JObject.FromObject(new { Result = await repository.QueryFilterFirstAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>() !).ToArray()) });

		/// <summary>
		/// Unlike QueryFilterFirst, this action takes no OrderBy, only the filter, the Default
		/// flag, WithVersion and ReturnProperties.
		/// </summary>
		public async Task<JObject> QueryFilterSingleAsync(JObject command) => JObject.FromObject(new { Result = await repository.QueryFilterSingleAsync(FilterNode.From(command["Filter"]), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>() !).ToArray()) });

		/// <summary>
		/// The command's contents are ignored, and the serialized ProjectConfig.Value is returned
		/// as is.
		/// </summary>
		public async Task<JObject> ConfigAsync(JObject command) => JObject.FromObject(ProjectConfig.Value);
	}
}
