/*
 * Maps "ServerOperation" command names onto calls of a Dapper-backed repository keyed by long ids.
 * ExecuteAsync picks a method by name. Each method reads its arguments from the command JObject,
 * converts them to typed values, awaits the repository, and wraps the outcome in a JObject.
 * Results carry "Model" for one entity, "Models" for several, and "Total" for filtered queries;
 * delete actions return an empty object. Most methods accept an optional "ReturnProperties" string
 * array, which is passed to the repository unchanged, or as null when absent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Conditions;
using SAL.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CRUD.ServerOperation
{
    public class ServerOperationCRUDCommandExecutor : ICRUDCommandExecutor
    {
        /// <summary>
        /// The repository takes JObject payloads, maps rows to ServerOperationEntity, and uses long
        /// primary keys; this executor holds no other state.
        /// </summary>
        private readonly ICRUDDapperSimpleRepository<JObject, ServerOperationEntity, long> repository;

        public ServerOperationCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, ServerOperationEntity, long> repository)
        {
            this.repository = repository;
        }

        /// <summary>
        /// Names match exactly and case-sensitively. Because this method is not async, an unknown
        /// name throws HandlerNotConfigured synchronously from the call rather than returning a
        /// faulted task. The handlers' try blocks still catch it, because they invoke this inside
        /// try.
        /// </summary>
        public Task<JObject> ExecuteAsync(string commandName, JObject command) =>
            commandName switch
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
                _ => throw SalError.CreateException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'ServerOperation'")
            };

        public async Task<JObject> AddAsync(JObject command)
        {
            // The null-conditional chain yields null when "ReturnProperties" is missing, so the
            // repository gets null rather than an empty array.
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

            // A fresh object is built from the listed fields only, so any "Id" or unknown keys in
            // the command never reach the repository. ServerId is read as a non-nullable long, and
            // the other fields are nullable. CreatedAt and UpdatedAt come from the command as
            // given and are not set here.
            return JObject.FromObject(new
            {
                Model = await repository.AddAsync(JObject.FromObject(new
                {
                    ServerId = command.Value<long>("ServerId"),
                    ContourId = command.Value<long?>("ContourId"),
                    Type = command.Value<string>("Type"),
                    Status = command.Value<string>("Status"),
                    Summary = command.Value<string>("Summary"),
                    LogFile = command.Value<string>("LogFile"),
                    ProcessId = command.Value<long?>("ProcessId"),
                    FinishedAt = command.Value<DateTime?>("FinishedAt"),
                    CreatedAt = command.Value<DateTime?>("CreatedAt"),
                    UpdatedAt = command.Value<DateTime?>("UpdatedAt")
                }),
                    returnProperties)
            });
        }

        public async Task<JObject> AddListAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

            // Every item in "Models" is projected exactly as in AddAsync and materialised into one
            // array, so the whole list goes to the repository in a single call.
            return JObject.FromObject(new
            {
                Models = await repository.AddListAsync(command["Models"].Select(x =>
                    JObject.FromObject(new
                    {
                        ServerId = x.Value<long>("ServerId"),
                        ContourId = x.Value<long?>("ContourId"),
                        Type = x.Value<string>("Type"),
                        Status = x.Value<string>("Status"),
                        Summary = x.Value<string>("Summary"),
                        LogFile = x.Value<string>("LogFile"),
                        ProcessId = x.Value<long?>("ProcessId"),
                        FinishedAt = x.Value<DateTime?>("FinishedAt"),
                        CreatedAt = x.Value<DateTime?>("CreatedAt"),
                        UpdatedAt = x.Value<DateTime?>("UpdatedAt")
                    })).ToArray(),
                    returnProperties)
            });
        }

        public async Task<JObject> GetAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

            return JObject.FromObject(new
            {
                Model = await repository.GetAsync(command.Value<long>("Id"), returnProperties)
            });
        }

        public async Task<JObject> GetAllAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

            int? limit = command.Value<int?>("Limit");

            // A present, non-null "Limit" selects the limited overload. For example, {"Limit":10}
            // calls GetAllAsync(10, returnProperties), while omitting it or sending null calls the
            // unlimited overload.
            return JObject.FromObject(new
            {
                Models = limit is int definedLimit ?
                    (await repository.GetAllAsync(definedLimit, returnProperties))
                    :
                    (await repository.GetAllAsync(returnProperties))
            });
        }

        public async Task<JObject> GetListAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

            return JObject.FromObject(new
            {
                Models = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), returnProperties)
            });
        }

        public async Task<JObject> UpdateAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

            // "Model" must be a JSON object for this cast to succeed. The whole object is passed
            // as the update data, and its own "Id" field selects the row.
            var entity = (JObject)command["Model"];
            return JObject.FromObject(new
            {
                Model = await repository.UpdateAsync(entity.Value<long>("Id"), entity, returnProperties)
            });
        }

        public async Task<JObject> UpdateListAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

            // Ids are taken from the same models array in the same order, so ids[i] always belongs
            // to models[i].
            var models = ((IEnumerable<JToken>)command["Models"]).Cast<JObject>().ToArray();
            var ids = models.Select(x => x.Value<long>("Id")).ToArray();

            return JObject.FromObject(new
            {
                Models = await repository.UpdateListAsync(ids, models, returnProperties)
            });
        }

        public async Task<JObject> DeleteAsync(JObject command)
        {
            await repository.DeleteAsync(command.Value<long>("Id"));
            // The delete actions return an empty object, so callers get no echo of the removed
            // rows.
            return new JObject();
        }

        public async Task<JObject> DeleteListAsync(JObject command)
        {
            await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray());
            return new JObject();
        }

        public async Task<JObject> DeleteAllAsync(JObject command)
        {
            // The command's content is ignored; the whole repository table is cleared.
            await repository.DeleteAllAsync();
            return new JObject();
        }

        public async Task<JObject> QueryFilterAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

            // Omitted values get defaults: an empty ConditionGroup for Filter, a null OrderBy, a
            // Limit of 100 and an Offset of 0. For example, {"Offset":200} becomes a page of up to
            // 100 starting at offset 200. The repository's (models, total) tuple is returned as
            // "Models" and "Total".
            var (models, total) = await repository.QueryFilterAsync(
                command["Filter"]?.ToObject<ConditionGroup>() ?? new(),
                command["OrderBy"]?.ToObject<OrderBy>(),
                command.Value<int?>("Limit") ?? 100,
                command.Value<int?>("Offset") ?? 0,
                returnProperties);

            return JObject.FromObject(new { Models = models, Total = total });
        }

        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

            return JObject.FromObject(new
            {
                Model = await repository.QueryFilterFirstAsync(command["Filter"]?.ToObject<ConditionGroup>() ??
                new(), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<bool?>("Default") ?? false, returnProperties)
            });
        }

        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

            return JObject.FromObject(new
            {
                Model = await repository.QueryFilterSingleAsync(command["Filter"]?.ToObject<ConditionGroup>() ?? new(),
                    command.Value<bool?>("Default") ?? false, returnProperties)
            });
        }

        public async Task<JObject> QuerySqlAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();

            // The "Query" string is forwarded to the repository as it stands, together with
            // ReturnProperties.
            return JObject.FromObject(new
            {
                Models = await repository.QuerySqlAsync(command.Value<string>("Query"), returnProperties)
            });
        }

        public async Task<JObject> ConfigAsync(JObject command)
        {
            // The command is ignored; the result is the static ServerOperationConfig.Value
            // serialised into a JObject.
            return JObject.FromObject(ServerOperationConfig.Value);
        }
    }
}
