/*
 * Carries out CRUD actions for the Artifact model over a repository keyed by string. Each method
 * reads its arguments from a JSON command, calls the matching repository method and wraps the
 * outcome in a new JSON object under Model, Models and, for queries, Count. ExecuteAsync is the
 * dispatch entry: it validates the command, then picks a method by action name. Only six actions
 * are in that switch; the add, get, update and delete methods take the same command shape but can
 * only be reached by calling them directly.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;

namespace CRUD.Models.Artifact
{
    /// <summary>
    /// ArtifactConfig.Value is handed to the base class, and ConfigAsync serializes that same
    /// value.
    /// </summary>
    public class ArtifactCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject,ArtifactEntity,string> repository) : BaseModelValidation(ArtifactConfig.Value), ICRUDCommandExecutor
    {
        private readonly ICRUDDapperSimpleRepository<JObject, ArtifactEntity,string> repository = repository;

        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
            // If ValidateCommand throws, the repository is never touched. Because ExecuteAsync is
            // not async, that exception and the default-arm exception reach the caller directly
            // instead of inside the returned task.
            ValidateCommand(commandName, command);

            // Names are matched exactly, so a name such as getall that gets past validation still
            // lands in the default arm and throws HandlerNotConfigured.
            return commandName switch
            {
                "GetAll" => GetAllAsync(command),
                "QueryFilter" => QueryFilterAsync(command),
                "QueryFilterFirst" => QueryFilterFirstAsync(command),
                "QueryFilterSingle" => QueryFilterSingleAsync(command),
				"Config" => ConfigAsync(command),
				"QueryProperties" => QueryPropertiesAsync(command),
                _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'Artifact'")
            };
        }

        /// <summary>
        /// Builds the insert object field by field, so only these thirteen properties reach the
        /// repository and other keys are dropped. Absent fields become null, except
        /// Modify_Timestamp, which is read as a non-nullable DateTime.
        /// </summary>
        public async Task<JObject> AddAsync(JObject command)
        {
            // An absent ReturnProperties becomes null rather than an empty array; every method
            // below converts it the same way.
            return JObject.FromObject(new
            {
                Model = await repository.AddAsync(JObject.FromObject(new
                {
                    type_name = command.Value<string?>("type_name"),
                    Project = command.Value<string?>("Project"),
                    Category = command.Value<string?>("Category"),
                    Branch = command.Value<string?>("Branch"),
                    Origin = command.Value<string?>("Origin"),
                    Source_Code = command.Value<string?>("Source_Code"),
                    Content_Sha256 = command.Value<string?>("Content_Sha256"),
                    Compile_Errors = command.Value<JArray?>("Compile_Errors"),
                    Modify_Timestamp = command.Value<DateTime>("Modify_Timestamp"),
                    Source_Data = command.Value<JObject?>("Source_Data"),
                    Logical_Dependencies = command.Value<JObject?>("Logical_Dependencies"),
                    Layer = command.Value<string?>("Layer"),
                    Conflicts = command.Value<JObject?>("Conflicts")
                }), command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray())
            });
        }

        /// <summary>
        /// Applies the AddAsync field mapping to each element of Models and sends all of them in
        /// one repository call. Models must be present, or the Select call throws.
        /// </summary>
        public async Task<JObject> AddListAsync(JObject command)
        {
            return JObject.FromObject(new
            {
                Models = await repository.AddListAsync(command["Models"]!.Select(x =>
                {
                    return JObject.FromObject(new
                    {
                        type_name = x.Value<string?>("type_name"),
                        Project = x.Value<string?>("Project"),
                        Category = x.Value<string?>("Category"),
                        Branch = x.Value<string?>("Branch"),
                        Origin = x.Value<string?>("Origin"),
                        Source_Code = x.Value<string?>("Source_Code"),
                        Content_Sha256 = x.Value<string?>("Content_Sha256"),
                        Compile_Errors = x.Value<JArray?>("Compile_Errors"),
                        Modify_Timestamp = x.Value<DateTime>("Modify_Timestamp"),
                        Source_Data = x.Value<JObject?>("Source_Data"),
                        Logical_Dependencies = x.Value<JObject?>("Logical_Dependencies"),
                        Layer = x.Value<string?>("Layer"),
                        Conflicts = x.Value<JObject?>("Conflicts")
                    });
                }).ToArray(), command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray())
            });
        }

        /// <summary>
        /// Fetches one artifact by its type_name key; WithVersion falls back to false when absent
        /// or null.
        /// </summary>
        public async Task<JObject> GetAsync(JObject command)
        {
            return JObject.FromObject(new
            {
                Model = await repository.GetAsync(command.Value<string>("type_name"), command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray())
            });
        }

        public async Task<JObject> GetAllAsync(JObject command)
        {
            // Read as nullable so an absent Limit can be told apart from a number.
            var limit = command.Value<int?>("Limit");
            var withVersion = command.Value<bool?>("WithVersion") ?? false;
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();

            // For example, {"Limit": 5} calls GetAllAsync(5, false, null), while {} calls the
            // overload without a limit as GetAllAsync(false, null).
            var models = limit.HasValue ? await repository.GetAllAsync(limit.Value,withVersion,returnProperties) : await repository.GetAllAsync(withVersion,returnProperties);
            return JObject.FromObject(new
            {
                Models = models
            });
        }

        /// <summary>
        /// Ids must be present; each element is read as a string key.
        /// </summary>
        public async Task<JObject> GetListAsync(JObject command)
        {
            return JObject.FromObject(new
            {
                Models = await repository.GetListAsync(command["Ids"]!.Select(x => x.Value<string>()).ToArray(), command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray())
            });
        }

        public async Task<JObject> UpdateAsync(JObject command)
        {
            // The key comes from the model's own type_name, so the command carries no separate id.
            // Model must be a JSON object for the cast to succeed.
            var model = (JObject)command["Model"]!;
            // ExpectedVersion stays null when absent, and FilterNode.From receives null when
            // Filter is missing.
            var options = new UpdateOptions
            {
                Increment = (JObject?)command["Increment"],
                Filter = FilterNode.From(command["Filter"]),
                ExpectedVersion = command.Value<long?>("ExpectedVersion"),
                WithVersion = command.Value<bool?>("WithVersion") ?? false
            };
            return JObject.FromObject(new
            {
                Model = await repository.UpdateAsync(model.Value<string>("type_name")!, model, options, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray())
            });
        }

        public async Task<JObject> UpdateListAsync(JObject command)
        {
            var models = command["Models"]!.Cast<JObject>().ToArray();
            // Keys are taken in order from each model's type_name, so ids[i] pairs with models[i].
            // Every element of Models must be a JSON object for Cast to succeed.
            var ids = models.Select(x => x.Value<string>("type_name")!).ToArray();
            // Explicit JSON nulls become null entries, so [3, null] yields {3, null}, while a
            // missing ExpectedVersions passes null as a whole.
            var versions = command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? (long?)null : x.Value<long>()).ToArray();

            return JObject.FromObject(new
            {
                Models = await repository.UpdateListAsync(ids, models, versions, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray())
            });
        }

        public async Task<JObject> DeleteAsync(JObject command)
        {
            // Deletes by type_name and returns an empty JSON object.
            await repository.DeleteAsync(command.Value<string>("type_name")!);
            return new JObject();
        }

        public async Task<JObject> DeleteListAsync(JObject command)
        {
            // Ids must be present; each is read as a string key.
            await repository.DeleteListAsync(command["Ids"]!.Select(x => x.Value<string>()!).ToArray());
            return new JObject();
        }
		
        public async Task<JObject> DeleteAllAsync(JObject command)
        {
            // Ignores the command and calls DeleteAllAsync with no arguments.
            await repository.DeleteAllAsync();
            return new JObject();
        }

        public async Task<JObject> QueryFilterAsync(JObject command)
        {
            // Defaults are applied here: an empty command {} queries with FilterNode.From(null),
            // no OrderBy, limit 100, offset 0 and WithVersion false. The page and the returned
            // count both go into the result.
            var (query, count) = await repository.QueryFilterAsync(FilterNode.From(command["Filter"]),orderBy:command["OrderBy"]?.ToObject<OrderBy?>(), limit:command.Value<int?>("Limit") ?? 100, offset:command.Value<int?>("Offset") ?? 0, withVersion:command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray());
            
            return JObject.FromObject(new
            {
                Models = query,
                Count = count
            });
        }
        public async Task<JObject> QueryPropertiesAsync(JObject command)
        {
            // Like QueryFilterAsync, but it selects the columns named in Properties instead of
            // ReturnProperties and takes no WithVersion flag.
            var (query, count) = await repository.QueryPropertiesAsync(FilterNode.From(command["Filter"]),orderBy:command["OrderBy"]?.ToObject<OrderBy?>(), limit:command.Value<int?>("Limit") ?? 100, offset:command.Value<int?>("Offset") ?? 0, command["Properties"]?.Select(x => x.Value<string>()).ToArray());
            
            return JObject.FromObject(new
            {
                Models = query,
                Count = count
            });
        }
        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            // OrderBy is deserialized only when present; Default and WithVersion fall back to
            // false.
            return JObject.FromObject(new
            {
                Model = await repository.QueryFilterFirstAsync(FilterNode.From(command["Filter"]), orderBy:command["OrderBy"]?.ToObject<OrderBy?>(), @default: command.Value<bool?>("Default") ?? false, withVersion:command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray())
            });
        }
        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            // Takes the same arguments as QueryFilterFirstAsync without OrderBy, passed
            // positionally as filter, default, withVersion and return properties.
            return JObject.FromObject(new
            {
                Model = await repository.QueryFilterSingleAsync(FilterNode.From(command["Filter"]), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray())
            });
        }

		public async Task<JObject> ConfigAsync(JObject command)
		{
			// Ignores the command and serializes the static ArtifactConfig.Value; nothing is
			// awaited, so the task completes at once.
			return JObject.FromObject(ArtifactConfig.Value);
		}
	}
}
