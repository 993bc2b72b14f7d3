/*
 * Turns a validated command payload into calls on an event repository keyed by long ids, then
 * wraps each repository answer in a JObject reply. ExecuteAsync maps the action name to one
 * method. Reads and writes return their data under Model or Models, QueryFilter adds Total, and
 * the deletes return an empty object. Most methods also take an optional ReturnProperties string
 * array and pass it through to the repository.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Conditions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CRUD.Event
{
    public class EventCRUDCommandExecutor : ICRUDCommandExecutor
    {
        private readonly ICRUDSimpleRepository<JObject, EventEntity, long> repository;

        public EventCRUDCommandExecutor(ICRUDSimpleRepository<JObject, EventEntity, long> repository)
        {
            this.repository = repository;
        }

        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
            // Names are matched exactly and case-sensitively. Any other name, such as "add",
            // throws HandlerNotConfigured, which the calling handlers publish as a Fatal error.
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
                _ => throw SalError.CreateException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'Event'")
            };
        }

        public async Task<JObject> AddAsync(JObject command)
        {
            // When ReturnProperties is absent, the null-conditional chain yields null rather than
            // an empty array, and the repository receives that null.
            string[] returnProperties = command["ReturnProperties"]?.Select((x) => x.Value<string>())?.ToArray();
            // Only Name, Description and Properties are copied into the new record, so an Id or
            // any other payload field is not passed on. A missing field becomes a null value in
            // the built object.
            return JObject.FromObject(new { Model = await repository.AddAsync(JObject.FromObject(new
            {
                Name = command.Value<string>("Name"),
                Description = command.Value<string>("Description"),
                Properties = command.Value<JArray>("Properties")
            }), returnProperties) });
        }

        public async Task<JObject> AddListAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select((x) => x.Value<string>())?.ToArray();
            // Each element of Models is reduced to the same three fields as in AddAsync. ToArray
            // materialises the projection before the single repository call.
            return JObject.FromObject(new { Models = await repository.AddListAsync(command["Models"].Select((x) => JObject.FromObject(new
            {
                Name = x.Value<string>("Name"),
                Description = x.Value<string>("Description"),
                Properties = x.Value<JArray>("Properties")
            })).ToArray(), returnProperties) });
        }

        public async Task<JObject> GetAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select((x) => x.Value<string>())?.ToArray();
            return JObject.FromObject(new { Model = await repository.GetAsync(command.Value<long>("Id"), returnProperties) });
        }

        public async Task<JObject> GetAllAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select((x) => x.Value<string>())?.ToArray();
            // Limit is nullable so that an absent value selects the overload without a limit. For
            // example, {"Limit": 10} calls GetAllAsync(10, ...).
            int? limit = command.Value<int?>("Limit");
            IEnumerable<JObject> models;
            if (limit != null)
                models = await repository.GetAllAsync(limit.Value, returnProperties);
            else
                models = await repository.GetAllAsync(returnProperties);
            return JObject.FromObject(new { Models = models });
        }

        public async Task<JObject> GetListAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select((x) => x.Value<string>())?.ToArray();
            // Ids entries are converted one by one to long, and a non-numeric entry makes
            // Value<long> throw before the repository is called.
            return JObject.FromObject(new { Models = await repository.GetListAsync(command["Ids"].Select((x) => x.Value<long>()).ToArray(), returnProperties) });
        }

        public async Task<JObject> UpdateAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select((x) => x.Value<string>())?.ToArray();
            // The id comes from inside Model, not from the top level. So {"Model": {"Id": 5,
            // "Name": "x"}} updates record 5 with the whole Model object, Id included.
            JObject model = (JObject)command["Model"];
            return JObject.FromObject(new { Model = await repository.UpdateAsync(model.Value<long>("Id"), model, returnProperties) });
        }

        public async Task<JObject> UpdateListAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select((x) => x.Value<string>())?.ToArray();
            JObject[] models = command["Models"].Cast<JObject>().ToArray();
            // ids[i] is the Id of models[i], so the two arrays reach the repository aligned by
            // position.
            long[] ids = models.Select((x) => x.Value<long>("Id")).ToArray();
            return JObject.FromObject(new { Models = await repository.UpdateListAsync(ids, models, returnProperties) });
        }

        public async Task<JObject> DeleteAsync(JObject command)
        {
            await repository.DeleteAsync(command.Value<long>("Id"));
            // A delete produces no data, so an empty object is returned and published by the
            // handler as the success payload.
            return new JObject();
        }

        public async Task<JObject> DeleteListAsync(JObject command)
        {
            await repository.DeleteListAsync(command["Ids"].Select((x) => x.Value<long>()).ToArray());
            return new JObject();
        }

        public async Task<JObject> DeleteAllAsync(JObject command)
        {
            await repository.DeleteAllAsync();
            return new JObject();
        }

        public async Task<JObject> QueryFilterAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select((x) => x.Value<string>())?.ToArray();
            // Absent inputs fall back to an empty condition group, a null OrderBy, a page size of
            // 100 and an offset of 0. For example, {"Limit": 20, "Offset": 40} skips 40 rows and
            // asks for the next 20. Item1 holds the page of models, and Item2 is reported as
            // Total.
            var result = await repository.QueryFilterAsync(command["Filter"]?.ToObject<JConditionGroup>() ?? new JConditionGroup(), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, returnProperties);
            return JObject.FromObject(new { Models = result.Item1, Total = result.Item2 });
        }

        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select((x) => x.Value<string>())?.ToArray();
            // Default falls back to false when absent and is handed to the repository as is.
            return JObject.FromObject(new { Model = await repository.QueryFilterFirstAsync(command["Filter"]?.ToObject<JConditionGroup>() ?? new JConditionGroup(), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<bool?>("Default") ?? false, returnProperties) });
        }

        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select((x) => x.Value<string>())?.ToArray();
            // Unlike QueryFilterFirstAsync, no OrderBy is read here. Only the filter, the Default
            // flag and ReturnProperties are passed.
            return JObject.FromObject(new { Model = await repository.QueryFilterSingleAsync(command["Filter"]?.ToObject<JConditionGroup>() ?? new JConditionGroup(), command.Value<bool?>("Default") ?? false, returnProperties) });
        }

        public async Task<JObject> ConfigAsync(JObject command)
        {
            // The command payload is ignored, and the reply is the event model configuration
            // itself serialized to JSON.
            return JObject.FromObject(EventConfig.Value);
        }
    }
}
