/*
 * Turns JSON commands for the Contour model into calls on an injected repository and wraps each
 * result back into JSON. ExecuteAsync validates the command first, then dispatches on the action
 * name to one method per action. Each method reads its arguments from named properties of the
 * command, calls the matching repository method, and returns { Model }, { Models }, { Models,
 * TotalCount } or an empty object. The only state is the repository and the ContourConfig.Value
 * configuration handed to the validation base class, which Config also returns.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;

namespace CRUD.Models.Contour
{
    public class ContourCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
    {
        private readonly ICRUDDapperSimpleRepository<JObject, ContourEntity, long> repository;

        public ContourCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, ContourEntity, long> repository)
            : base(ContourConfig.Value)
        {
            this.repository = repository;
        }

        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
            // Validation runs before dispatch, so a command that fails it reaches no repository
            // method. An unknown action name is validated first and only then reaches the default
            // arm.
            ValidateCommand(commandName, command);
            // Action names are matched exactly and case-sensitively. Any other name throws
            // SALCommandException with code HandlerNotConfigured.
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
                _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'Contour'")
            };
        }
        public async Task<JObject> AddAsync(JObject command)
        {
            // Copies only the ten listed fields into a fresh object, so Id, ReturnProperties or
            // any other key in the command never reaches the insert. Domain, Branch, AppVersion
            // and both timestamps may be null.
            var result = await repository.AddAsync(JObject.FromObject(new
	   {
		   ProjectId = command.Value<long>("ProjectId"),
		   ServerId = command.Value<long>("ServerId"),
		   Name = command.Value<string>("Name"),
		   Domain = command.Value<string?>("Domain"),
		   Mode = command.Value<string>("Mode"),
		   Branch = command.Value<string?>("Branch"),
		   AppVersion = command.Value<string?>("AppVersion"),
		   Status = command.Value<string>("Status"),
		   CreatedAt = command.Value<DateTime?>("CreatedAt"),
		   UpdatedAt = command.Value<DateTime?>("UpdatedAt")
	   }), command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

		return JObject.FromObject(new { Model = result });
		}

        public async Task<JObject> AddListAsync(JObject command)
        {
            // Models must be a JSON array. Each element is narrowed to the same ten fields as Add,
            // and the array order is kept.
            var result = await repository.AddListAsync(
                command["Models"]
                    .Select(x => JObject.FromObject(new {
                                            ProjectId = x.Value<long>("ProjectId"),
                                            ServerId = x.Value<long>("ServerId"),
                                            Name = x.Value<string>("Name"),
                                            Domain = x.Value<string?>("Domain"),
                                            Mode = x.Value<string>("Mode"),
                                            Branch = x.Value<string?>("Branch"),
                                            AppVersion = x.Value<string?>("AppVersion"),
                                            Status = x.Value<string>("Status"),
                                            CreatedAt = x.Value<DateTime?>("CreatedAt"),
                                            UpdatedAt = x.Value<DateTime?>("UpdatedAt")
                                        }))
                    .ToArray(),
                command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

            return JObject.FromObject(new { Models = result });
		}

        public async Task<JObject> GetAsync(JObject command)
        {
            // ReturnProperties, when present, becomes a string array of property names; when
            // absent, null is passed to the repository. WithVersion defaults to false here and in
            // the other read and update actions.
            var result = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

            return JObject.FromObject(new { Model = result });
		}

        public async Task<JObject> GetAllAsync(JObject command)
        {
            // Limit picks the overload: {"Limit": 20} calls the limited GetAllAsync with 20, while
            // a missing or null Limit calls the overload without a limit.
            var result = command.Value<int?>("Limit") != null
                ? await repository.GetAllAsync(command.Value<int>("Limit"), command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray())
                : await repository.GetAllAsync(command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

            return JObject.FromObject(new { Models = result });
		}

        public async Task<JObject> GetListAsync(JObject command)
        {
            // Ids must be a JSON array, and each element is read as a long.
            var result = await repository.GetListAsync(
                command["Ids"].Select(x => x.Value<long>()).ToArray(), 
                command.Value<bool?>("WithVersion") ?? false, 
                command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

            return JObject.FromObject(new { Models = result });
		}

        public async Task<JObject> UpdateAsync(JObject command)
        {
            // Model must be a JSON object that carries its own Id. It is passed whole, unlike Add,
            // which copies a fixed list of fields.
            var model = (JObject)command["Model"];
            // Increment, Filter and ExpectedVersion are optional extras for the repository update.
            // A null ExpectedVersion means no version is supplied.
            var update = new UpdateOptions
            {
                Increment = (JObject?)command["Increment"],
                Filter = FilterNode.From(command["Filter"]),
                ExpectedVersion = command.Value<long?>("ExpectedVersion"),
                WithVersion = command.Value<bool?>("WithVersion") ?? false,
            };

            var result = await repository.UpdateAsync(model.Value<long>("Id"), model, update, command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

            return JObject.FromObject(new { Model = result });
        }

        public async Task<JObject> UpdateListAsync(JObject command)
        {
            // Cast requires every element of Models to be a JSON object. Ids are taken from the
            // models in order, so ids[i] belongs to models[i].
            var models = command["Models"].Cast<JObject>().ToArray();
            // ExpectedVersions keeps JSON nulls as null entries so that positions stay aligned
            // with the models: [3, null, 7] becomes {3, null, 7}. A missing array is passed as
            // null.
            var result = await repository.UpdateListAsync(
                models.Select(x => x.Value<long>("Id")).ToArray(), 
                models, 
                command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? (long?)null : x.Value<long>())?.ToArray(), 
                command.Value<bool?>("WithVersion") ?? false, 
                command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

            return JObject.FromObject(new { Models = result });
        }

        public async Task<JObject> DeleteAsync(JObject command)
        {
            await repository.DeleteAsync(command.Value<long>("Id"));

            // Delete actions answer with an empty object that has no Model or Models key.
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
            // Paging defaults are Limit 100 and Offset 0: {"Offset": 200} alone runs with Limit
            // 100 and Offset 200, and giving neither returns the first 100 matches. OrderBy is
            // optional.
            var result = await repository.QueryFilterAsync(
                      FilterNode.From(command["Filter"]),
                      command["OrderBy"]?.ToObject<OrderBy>(),
                      command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0,
                      command.Value<bool?>("WithVersion") ?? false,
                      command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

            // The repository's Total is renamed TotalCount in the response.
            return JObject.FromObject(new { Models = result.Models, TotalCount = result.Total });
        }

        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            // Default is passed through as a flag and is false when absent. The same holds in
            // QueryFilterSingle.
            var result = await repository.QueryFilterFirstAsync(
                      FilterNode.From(command["Filter"]),
                      command["OrderBy"]?.ToObject<OrderBy>(),
                      command.Value<bool?>("Default") ?? false,
                      command.Value<bool?>("WithVersion") ?? false,
                      command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

            return JObject.FromObject(new { Model = result });
        }

        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            var result = await repository.QueryFilterSingleAsync(
                FilterNode.From(command["Filter"]),
                command.Value<bool?>("Default") ?? false,
                command.Value<bool?>("WithVersion") ?? false,
                command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray());

            return JObject.FromObject(new { Model = result });
        }

        public async Task<JObject> ConfigAsync(JObject command)
        {
            // Returns the same configuration object handed to the base class in the constructor,
            // serialized to JSON.
            return JObject.FromObject(ContourConfig.Value);
        }
    }
}
