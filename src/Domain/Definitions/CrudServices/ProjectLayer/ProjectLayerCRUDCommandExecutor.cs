/*
 * Maps named CRUD commands for the ProjectLayer model onto calls to a generic Dapper-backed
 * repository, and packs each result into a JObject reply. ExecuteAsync is the single dispatch
 * point: it picks a method by command name. Each method reads its arguments from the incoming
 * JObject and forwards them along with an optional ReturnProperties string list. Replies are
 * wrapped under a "model" or "models" key. Delete operations reply with an empty object, and
 * Config returns the model's static configuration without touching the repository.
 */
using Newtonsoft.Json.Linq;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Conditions;
using SAL.API;

namespace CRUD.ProjectLayer
{
    public class ProjectLayerCRUDCommandExecutor : ICRUDCommandExecutor
    {
        /// <summary>
        /// Repository keyed by Int64 ids; every data operation below goes through it, and the class
        /// keeps no other state.
        /// </summary>
        private readonly ICRUDDapperSimpleRepository<JObject, ProjectLayerEntity, Int64> repository;
        public ProjectLayerCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, ProjectLayerEntity, Int64> repository)
        {
            this.repository = repository;
        }
        /// <summary>
        /// Because this method is not async, an unknown command name throws straight to the caller
        /// with code HandlerNotConfigured instead of returning a faulted task. Names are matched
        /// case-sensitively.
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
                _ => throw SalError.CreateException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'ProjectLayer'",null,null)
            };
        }
        /// <summary>
        /// Builds the insert payload from exactly four fields of the command, so any other property
        /// the caller sends, such as an Id, is left out. When ReturnProperties is absent, the
        /// null-conditional chain passes null to the repository.
        /// </summary>
        public async Task<JObject> AddAsync(JObject command)
        {
            var model = await repository.AddAsync(JObject.FromObject(new
            {
                ProjectId = command.Value<Int64>("ProjectId"),
                LayerId = command.Value<Int64>("LayerId"),
                CreatedAt = command.Value<DateTime?>("CreatedAt"),
                UpdatedAt = command.Value<DateTime?>("UpdatedAt"),
            }), command["ReturnProperties"]?.Select(x => x.Value<String>())?.ToArray());

            return JObject.FromObject(new
            {
                model
            });
        }
        public async Task<JObject> AddListAsync(JObject command)
        {
            // Applies the same four-field projection as AddAsync to each element of Models; a
            // command without Models fails here, because Select is called on a null token.
            var models = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new
            {
                ProjectId = x.Value<Int64>("ProjectId"),
                LayerId = x.Value<Int64>("LayerId"),
                CreatedAt = x.Value<DateTime?>("CreatedAt"),
                UpdatedAt = x.Value<DateTime?>("UpdatedAt"),
            })).ToArray(), command["ReturnProperties"]?.Select(x => x.Value<String>())?.ToArray());

            return JObject.FromObject(new
            {
                models
            });
        }
        public async Task<JObject> GetAsync(JObject command)
        {
            var model = await repository.GetAsync(command.Value<Int64>("Id"),
                command["ReturnProperties"]?.Select(x => x.Value<String>())?.ToArray());

            return JObject.FromObject(new
            {
                model
            });
        }
        public async Task<JObject> GetAllAsync(JObject command)
        {
            // A present Limit, e.g. 50, selects the repository overload that takes a limit; a
            // missing or null Limit calls the overload without one.
            var models = command.Value<Int32?>("Limit") is { } configurationLimit
                ? await repository.GetAllAsync(configurationLimit,
                    command["ReturnProperties"]?.Select(x => x.Value<String>())?.ToArray())
                : await repository.GetAllAsync(command["ReturnProperties"]?.Select(x => x.Value<String>())?.ToArray());

            return JObject.FromObject(new
            {
                models
            });
        }
        public async Task<JObject> GetListAsync(JObject command)
        {
            // Ids must be a JSON array whose items convert to Int64, e.g. [3, 8] becomes {3, 8}.
            var models = await repository.GetListAsync(command["Ids"].Select(x => x.Value<Int64>()).ToArray(),
                command["ReturnProperties"]?.Select(x => x.Value<String>())?.ToArray());

            return JObject.FromObject(new
            {
                models
            });
        }
        /// <summary>
        /// Unlike AddAsync, the whole Model object, including its Id, is passed through as the
        /// update payload. The reply key is renamed to model so it matches the other single-item
        /// replies.
        /// </summary>
        public async Task<JObject> UpdateAsync(JObject command)
        {
            var model = (JObject)command["Model"];
            var updatedModel = await repository.UpdateAsync(model.Value<Int64>("Id"), model,
                command["ReturnProperties"]?.Select(x => x.Value<String>())?.ToArray());

            return JObject.FromObject(new
            {
                model = updatedModel
            });
        }
        public async Task<JObject> UpdateListAsync(JObject command)
        {
            // Cast throws if any element of Models is not a JSON object. ids is built in the same
            // order, so ids[i] is the Id of models[i]; e.g. [{Id:5},{Id:7}] gives ids [5,7].
            var models = command["Models"].Cast<JObject>().ToArray();
            var ids = models.Select(x => x.Value<Int64>("Id")).ToArray();
            var updatedModels = await repository.UpdateListAsync(ids, models,
                command["ReturnProperties"]?.Select(x => x.Value<String>())?.ToArray());

            return JObject.FromObject(new
            {
                models = updatedModels
            });
        }
        /// <summary>
        /// Delete methods discard any repository result and reply with an empty JObject.
        /// </summary>
        public async Task<JObject> DeleteAsync(JObject command)
        {
            await repository.DeleteAsync(command.Value<Int64>("Id"));
            return new JObject();
        }
        public async Task<JObject> DeleteListAsync(JObject command)
        {
            await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<Int64>()).ToArray());
            return new JObject();
        }
        public async Task<JObject> DeleteAllAsync(JObject command)
        {
            await repository.DeleteAllAsync();
            return new JObject();
        }
        public async Task<JObject> QueryFilterAsync(JObject command)
        {
            // Missing arguments fall back to defaults: an empty ConditionGroup as the filter, no
            // ordering, Limit 100 and Offset 0. So {} asks for the first 100 rows, and the reply
            // carries both the models and the total from the repository.
            var (models, total) = await repository.QueryFilterAsync(command["Filter"]?.ToObject<ConditionGroup>() ?? new(), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<Int32?>("Limit") ?? 100, command.Value<Int32?>("Offset") ?? 0,
                command["ReturnProperties"]?.Select(x => x.Value<String>())?.ToArray());

            return JObject.FromObject(new
            {
                models, total
            });
        }
        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            // Default falls back to false when absent.
            var model = await repository.QueryFilterFirstAsync(command["Filter"]?.ToObject<ConditionGroup>() ?? new(), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<bool?>("Default") ?? false,
                command["ReturnProperties"]?.Select(x => x.Value<String>())?.ToArray());

            return JObject.FromObject(new
            {
                model
            });
        }
        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            // Same defaults as QueryFilterFirstAsync, but no OrderBy is read or passed.
            var model = await repository.QueryFilterSingleAsync(command["Filter"]?.ToObject<ConditionGroup>() ?? new(), command.Value<bool?>("Default") ?? false,
                command["ReturnProperties"]?.Select(x => x.Value<String>())?.ToArray());

            return JObject.FromObject(new
            {
                model
            });
        }
        public async Task<JObject> QuerySqlAsync(JObject command)
        {
            var models = await repository.QuerySqlAsync(command.Value<String>("Query"),
                command["ReturnProperties"]?.Select(x => x.Value<String>())?.ToArray());

            return JObject.FromObject(new
            {
                models 
            });
        }
        /// <summary>
        /// Ignores the command and serializes ProjectLayerConfig.Value, the same configuration the
        /// handlers pass to their validation base class.
        /// </summary>
        public async Task<JObject> ConfigAsync(JObject command)
        {
            return JObject.FromObject(ProjectLayerConfig.Value);
        }
    }
}
