/*
 * Turns named JSON commands for the Layer model into calls on a Dapper-backed repository keyed by
 * long ids, and wraps what comes back in a JObject. ExecuteAsync picks a method by command name.
 * Each method reads its own fields from the command, passes the optional ReturnProperties list to
 * the repository as the set of columns to return, and places the result under Item, Items, or
 * Items plus TotalCount. Delete variants return an empty JObject. The injected repository is the
 * only state, and every call shares it.
 */
using Newtonsoft.Json.Linq;
using SAL.CRUD.Core.Definitions;
using SAL.API;
using SAL.CRUD.Core.Implementations.Conditions;
using SAL.CRUD.Core.Syntax;
using Newtonsoft.Json;

namespace CRUD.Layer
{
    /// <summary>
    /// Implements ICRUDCommandExecutor, so the handlers can reach it through the service manager's
    /// "Layer" entry and call ExecuteAsync with a command name.
    /// </summary>
    public class LayerCRUDCommandExecutor : ICRUDCommandExecutor
    {
        private readonly ICRUDDapperSimpleRepository<JObject, LayerEntity, long> repository;

        public LayerCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, LayerEntity, long> repository)
        {
            this.repository = repository;
        }

        /// <summary>
        /// Names match exactly and are case-sensitive. Any other name throws a SalError with code
        /// HandlerNotConfigured synchronously from this call rather than as a faulted task, because
        /// the method is not async. QuerySqlAsync has no entry here, so it is reached only by
        /// calling it directly.
        /// </summary>
        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
            return commandName switch
            {
                "Add" => this.AddAsync(command),
                "AddList" => this.AddListAsync(command),
                "Delete" => this.DeleteAsync(command),
                "DeleteAll" => this.DeleteAllAsync(command),
                "DeleteList" => this.DeleteListAsync(command),
                "Get" => this.GetAsync(command),
                "GetAll" => this.GetAllAsync(command),
                "GetList" => this.GetListAsync(command),
                "QueryFilter" => this.QueryFilterAsync(command),
                "QueryFilterFirst" => this.QueryFilterFirstAsync(command),
                "QueryFilterSingle" => this.QueryFilterSingleAsync(command),
                "Update" => this.UpdateAsync(command),
                "UpdateList" => this.UpdateListAsync(command),
                "Config" => this.ConfigAsync(command),
                _ => throw SalError.CreateException("HandlerNotConfigured", "Действие '" + commandName + "' не входит в Handlers модели 'Layer'"),
            };
        }

        public async Task<JObject> AddAsync(JObject command)
        {
            // When ReturnProperties is absent, the array is null and null is forwarded to the
            // repository. When present, each element is read as a string.
            string[]? @return = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
            // Only these six keys are copied into the new row, so an Id or any other key in the
            // command is dropped. A missing key becomes a null value.
            var result = await this.repository.AddAsync(JObject.FromObject(new
            {
                Name = command.Value<string?>("Name"),
                Type = command.Value<string?>("Type"),
                Repo = command.Value<string?>("Repo"),
                Description = command.Value<string?>("Description"),
                CreatedAt = command.Value<DateTime?>("CreatedAt"),
                UpdatedAt = command.Value<DateTime?>("UpdatedAt"),
            }), @return);

            return JObject.FromObject(new
            {
                Item = result,
            });
        }

        public async Task<JObject> AddListAsync(JObject command)
        {
            string[]? @return = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
            // Models is required: if the key is missing, Select receives null and throws. Each
            // element is reduced to the same six fields as in AddAsync.
            var result = await this.repository.AddListAsync(command["Models"]!.Select(x => JObject.FromObject(new
            {
                Name = x.Value<string?>("Name"),
                Type = x.Value<string?>("Type"),
                Repo = x.Value<string?>("Repo"),
                Description = x.Value<string?>("Description"),
                CreatedAt = x.Value<DateTime?>("CreatedAt"),
                UpdatedAt = x.Value<DateTime?>("UpdatedAt"),
            })).ToArray(), @return);

            return JObject.FromObject(new
            {
                Items = result,
            });
        }

        public async Task<JObject> GetAsync(JObject command)
        {
            string[]? @return = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
            var result = await this.repository.GetAsync(command.Value<long>("Id"), @return);

            return JObject.FromObject(new
            {
                Item = result,
            });
        }

        public async Task<JObject> GetAllAsync(JObject command)
        {
            string[]? @return = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
            // Limit is optional. When it is present the repository call is capped, and when it is
            // absent the overload without a limit is used.
            int? limit = command.Value<int?>("Limit");
            var result = limit.HasValue
                ? await this.repository.GetAllAsync(limit.Value, @return)
                : await this.repository.GetAllAsync(@return);

            return JObject.FromObject(new
            {
                Items = result,
            });
        }

        public async Task<JObject> GetListAsync(JObject command)
        {
            string[]? @return = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
            // Ids is required and is read as an array of longs. The result goes under Items, just
            // as with GetAll.
            var result = await this.repository.GetListAsync(command["Ids"]!.Select(x => x.Value<long>()).ToArray(), @return);

            return JObject.FromObject(new
            {
                Items = result,
            });
        }

        public async Task<JObject> UpdateAsync(JObject command)
        {
            string[]? @return = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
            // Unlike Add, the whole Model object is passed through unchanged, and its key comes
            // from the Id field inside Model, not from the top level of the command.
            var model = (JObject)command["Model"]!;
            var result = await this.repository.UpdateAsync(model.Value<long>("Id"), model, @return);

            return JObject.FromObject(new
            {
                Item = result,
            });
        }

        public async Task<JObject> UpdateListAsync(JObject command)
        {
            string[]? @return = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
            // Cast throws InvalidCastException if any element of Models is not a JSON object.
            JObject[] models = command["Models"]!.Cast<JObject>().ToArray();
            // Ids are taken in the same order as models, so ids[i] pairs with models[i] when the
            // repository matches rows to updates.
            long[] ids = models.Select(x => x.Value<long>("Id")!).ToArray();
            var result = await this.repository.UpdateListAsync(ids, models, @return);

            return JObject.FromObject(new
            {
                Items = result,
            });
        }

        public async Task<JObject> DeleteAsync(JObject command)
        {
            await this.repository.DeleteAsync(command.Value<long>("Id"));

            return new JObject();
        }

        public async Task<JObject> DeleteListAsync(JObject command)
        {
            await this.repository.DeleteListAsync(command["Ids"]!.Select(x => x.Value<long>()).ToArray());

            return new JObject();
        }

        public async Task<JObject> DeleteAllAsync(JObject command)
        {
            await this.repository.DeleteAllAsync();

            return new JObject();
        }

        public async Task<JObject> QueryFilterAsync(JObject command)
        {
            string[]? @return = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
            // Defaults apply when keys are absent: an empty ConditionGroup filter, a null OrderBy,
            // Limit 100 and Offset 0. For example, {"Limit":20,"Offset":40} asks for rows 41 to
            // 60.
            var result = await this.repository.QueryFilterAsync(
                command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup(),
                command["OrderBy"]?.ToObject<OrderBy>(),
                command.Value<int?>("Limit") ?? 100,
                command.Value<int?>("Offset") ?? 0,
                @return);

            // The repository returns a tuple: Item1 holds the page of rows and Item2 the total
            // count of matches, so a caller can page without a separate count query.
            return JObject.FromObject(new
            {
                Items = result.Item1,
                TotalCount = result.Item2,
            });
        }

        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            string[]? @return = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
            // Default falls back to false when absent and is handed to the repository unchanged,
            // together with the optional OrderBy.
            var result = await this.repository.QueryFilterFirstAsync(
                command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup(),
                command["OrderBy"]?.ToObject<OrderBy>(),
                command.Value<bool?>("Default") ?? false,
                @return);

            return JObject.FromObject(new
            {
                Item = result,
            });
        }

        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            string[]? @return = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
            // Takes the same filter and Default flag as QueryFilterFirst but accepts no OrderBy.
            var result = await this.repository.QueryFilterSingleAsync(
                command["Filter"]?.ToObject<ConditionGroup>() ?? new ConditionGroup(),
                command.Value<bool?>("Default") ?? false,
                @return);

            return JObject.FromObject(new
            {
                Item = result,
            });
        }

        public async Task<JObject> QuerySqlAsync(JObject command)
        {
            string[]? @return = command["ReturnProperties"]?.Select(x => x.Value<string>()!).ToArray();
            // Query is read as a string and given to the repository as is, with the same optional
            // projection.
            IEnumerable<JObject> result = await this.repository.QuerySqlAsync(command.Value<string>("Query")!, @return);

            return JObject.FromObject(new
            {
                Items = result,
            });
        }

        public async Task<JObject> ConfigAsync(JObject command)
        {
            // The command is ignored. The Layer config object is serialized into the response.
            return JObject.FromObject(LayerConfig.Value);
        }
    }
}
