/*
 * Runs the CRUD actions of the CRUDModel model against a repository of JObject records keyed by
 * long. ExecuteAsync first validates the incoming command against the model config held by the
 * base class. It then dispatches by action name to a method that reads the command's JSON fields,
 * calls the matching repository method and wraps the result under keys such as Model or Models.
 * Many actions take ReturnProperties, which becomes a string array or null when absent, and a
 * WithVersion flag that is set only by an explicit JSON true. The bulk update and delete methods
 * share BulkOptionsOf for their options and BulkResponse for their replies.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using SAL.Schema.Filters;
using Newtonsoft.Json.Linq;

namespace CRUD.Models.CRUDModel
{
    public class CRUDModelCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
    {
        /// <summary>
        /// The only state the executor keeps; every action method reads from or writes through it.
        /// </summary>
        private readonly ICRUDSimpleRepository<JObject, CRUDModelEntity, long> repository;

        public CRUDModelCRUDCommandExecutor(ICRUDSimpleRepository<JObject, CRUDModelEntity, long> repository) : base(CRUDModelConfig.Value)
        {
            this.repository = repository;
        }

        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
            // Validation runs before dispatch and for any name, including one the switch below
            // does not list.
            this.ValidateCommand(commandName, command);
            switch (commandName)
            {
                case "Add":
                    return AddAsync(command);
                case "AddList":
                    return AddListAsync(command);
                case "Delete":
                    return DeleteAsync(command);
                case "DeleteAll":
                    return DeleteAllAsync(command);
                case "DeleteList":
                    return DeleteListAsync(command);
                case "Get":
                    return GetAsync(command);
                case "GetAll":
                    return GetAllAsync(command);
                case "GetList":
                    return GetListAsync(command);
                case "QueryFilter":
                    return QueryFilterAsync(command);
                case "QueryFilterFirst":
                    return QueryFilterFirstAsync(command);
                case "QueryFilterSingle":
                    return QueryFilterSingleAsync(command);
                case "Update":
                    return UpdateAsync(command);
                case "UpdateList":
                    return UpdateListAsync(command);
                case "Config":
                    return ConfigAsync(command);
            }
            // Reached only for a name not listed in the switch; the exception reports it as an
            // action missing from the model's Handlers.
            throw new SAL.Abstractions.SALCommandException("HandlerNotConfigured", "Действие '" + commandName + "' не входит в Handlers модели '" + "CRUDModel" + "'");
        }

        public async Task<JObject> AddAsync(JObject command)
        {
            // Null when the command has no ReturnProperties key, and the repository receives that
            // null unchanged.
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Only the listed fields are copied into a fresh object, so extra keys never reach the
            // repository; missing strings and arrays become null, and a missing ExternalTable or
            // Identity becomes false.
            return JObject.FromObject(new { Model = await repository.AddAsync(JObject.FromObject(new { Layer = command.Value<string>("Layer"), Name = command.Value<string>("Name"), Table = command.Value<string>("Table"), ConfigTable = command.Value<string>("ConfigTable"), Database = command.Value<string>("Database"), ExternalTable = command.Value<bool>("ExternalTable"), ServiceType = command.Value<string>("ServiceType"), Type = command.Value<string>("Type"), KeyName = command.Value<string>("KeyName"), KeyType = command.Value<string>("KeyType"), Identity = command.Value<bool>("Identity"), Properties = command.Value<JArray>("Properties"), Handlers = command.Value<JArray>("Handlers"), Unique = command.Value<JArray>("Unique") }), returnProperties) });
        }
        public async Task<JObject> AddListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Applies the same field mapping as AddAsync to each element of Models, in order;
            // without a Models key, Select receives null and throws.
            return JObject.FromObject(new { Models = await repository.AddListAsync((command["Models"].Select(x => JObject.FromObject(new { Layer = x.Value<string>("Layer"), Name = x.Value<string>("Name"), Table = x.Value<string>("Table"), ConfigTable = x.Value<string>("ConfigTable"), Database = x.Value<string>("Database"), ExternalTable = x.Value<bool>("ExternalTable"), ServiceType = x.Value<string>("ServiceType"), Type = x.Value<string>("Type"), KeyName = x.Value<string>("KeyName"), KeyType = x.Value<string>("KeyType"), Identity = x.Value<bool>("Identity"), Properties = x.Value<JArray>("Properties"), Handlers = x.Value<JArray>("Handlers"), Unique = x.Value<JArray>("Unique") })).ToArray()), returnProperties) });
        }
        public async Task<JObject> GetAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // An absent or null WithVersion gives false, and a missing Id reads as 0.
            return JObject.FromObject(new { Model = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") == true, returnProperties) });
        }
        public async Task<JObject> GetAllAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            var limit = command.Value<int?>("Limit");
            var withVersion = command.Value<bool?>("WithVersion") == true;
            // The choice between overloads depends only on whether Limit is present: {"Limit":50}
            // calls the limited overload with 50, while no Limit calls the overload without one.
            var models = limit != null ? await repository.GetAllAsync(limit.Value, withVersion, returnProperties) : await repository.GetAllAsync(withVersion, returnProperties);
            return JObject.FromObject(new { Models = models });
        }
        public async Task<JObject> GetListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Each element of Ids is converted to a long, keeping its order.
            return JObject.FromObject(new { Models = await repository.GetListAsync((command["Ids"].Select(x => x.Value<long>()).ToArray()), command.Value<bool?>("WithVersion") == true, returnProperties) });
        }
        public async Task<JObject> UpdateAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // The record's Id is read from inside Model, not from the top level of the command;
            // the cast throws if Model is not a JSON object.
            var model = (JObject)command["Model"];
            // Increment, Filter and ExpectedVersion are passed through as they are, so each one is
            // null when absent.
            return JObject.FromObject(new { Model = await repository.UpdateAsync(model.Value<long>("Id"), model, new UpdateOptions
            {
                Increment = (JObject)command["Increment"],
                Filter = FilterNode.From(command["Filter"]),
                ExpectedVersion = command.Value<long?>("ExpectedVersion"),
                WithVersion = command.Value<bool?>("WithVersion") == true
            }, returnProperties) });
        }
        public async Task<JObject> UpdateListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Each element of Models must be a JSON object; the cast throws otherwise.
            var models = command["Models"].Cast<JObject>().ToArray();
            var ids = models.Select(x => x.Value<long>("Id")).ToArray();
            // Kept index-aligned with models, where a JSON null means no expected version for that
            // position: Models [a, b] with ExpectedVersions [3, null] gives ids [a.Id, b.Id] and
            // versions {3, null}.
            var expectedVersions = (command["ExpectedVersions"] == null ? null : command["ExpectedVersions"].Select(x => x.Type == JTokenType.Null ? new long?() : x.Value<long>()).ToArray());
            return JObject.FromObject(new { Models = await repository.UpdateListAsync(ids, models, expectedVersions, command.Value<bool?>("WithVersion") == true, returnProperties) });
        }
        public async Task<JObject> UpdateBulkAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Applies Model to every row the filter matches, bounded by the limit that
            // BulkOptionsOf sets.
            return BulkResponse(await repository.UpdateBulkAsync((JObject)command["Model"], BulkOptionsOf(command), returnProperties));
        }
        public async Task<JObject> DeleteBulkAsync(JObject command)
        {
            return BulkResponse(await repository.DeleteBulkAsync(BulkOptionsOf(command)));
        }
        /// <summary>
        /// Converts the shared bulk fields of a command. An absent Limit falls back to
        /// CrudLimits.MaxAffectedRows, and SkipLocked, Test and WithVersion each need an explicit
        /// true.
        /// </summary>
        private static BulkOptions BulkOptionsOf(JObject command)
        {
            return new BulkOptions
            {
                Filter = FilterNode.From(command["Filter"]),
                Limit = command.Value<int?>("Limit") ?? CRUD.Core.Settings.CrudLimits.MaxAffectedRows,
                Increment = (JObject)command["Increment"],
                SkipLocked = command.Value<bool?>("SkipLocked") == true,
                Test = command.Value<bool?>("Test") == true,
                WithVersion = command.Value<bool?>("WithVersion") == true
            };
        }

        /// <summary>
        /// Affected, Ids and Truncated are always written to the reply, while Models appears only
        /// when the repository returned models.
        /// </summary>
        private static JObject BulkResponse(BulkResult<JObject> result)
        {
            var response = new JObject
            {
                ["Affected"] = result.Affected,
                ["Ids"] = result.Ids,
                ["Truncated"] = result.Truncated
            };
            if (result.Models != null)
            {
                response["Models"] = new JArray(result.Models);
            }
            return response;
        }

        public async Task<JObject> DeleteAsync(JObject command)
        {
            await repository.DeleteAsync(command.Value<long>("Id"));
            // A successful delete returns an empty object; failures surface only as exceptions
            // from the repository.
            return new JObject();
        }
        public async Task<JObject> DeleteListAsync(JObject command)
        {
            await repository.DeleteListAsync((command["Ids"].Select(x => x.Value<long>()).ToArray()));
            return new JObject();
        }
        public async Task<JObject> DeleteAllAsync(JObject command)
        {
            // Takes nothing from the command, so any fields it carries are ignored.
            await repository.DeleteAllAsync();
            return new JObject();
        }
        public async Task<JObject> QueryFilterAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Limit defaults to 100 and Offset to 0, so {"Limit":20} reads 20 rows starting at
            // offset 0. OrderBy is null when absent.
            var result = await repository.QueryFilterAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, command.Value<bool?>("WithVersion") == true, returnProperties);
            // Item1 holds the page of models and Item2 the total count, returned as Total.
            return JObject.FromObject(new { Models = result.Item1, Total = result.Item2 });
        }
        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Default is set only by an explicit true, and together with the filter, the optional
            // order and WithVersion it is handed to the repository unchanged.
            return JObject.FromObject(new { Model = await repository.QueryFilterFirstAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<bool?>("Default") == true, command.Value<bool?>("WithVersion") == true, returnProperties) });
        }
        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Unlike QueryFilterFirstAsync, no ordering is read; only the filter, Default and
            // WithVersion are passed on.
            return JObject.FromObject(new { Model = await repository.QueryFilterSingleAsync(FilterNode.From(command["Filter"]), command.Value<bool?>("Default") == true, command.Value<bool?>("WithVersion") == true, returnProperties) });
        }
        public async Task<JObject> ConfigAsync(JObject command)
        {
            // Ignores the command and returns the model config serialized as JSON.
            return JObject.FromObject(CRUDModelConfig.Value);
        }
    }
}
