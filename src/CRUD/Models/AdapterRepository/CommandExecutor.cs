/*
 * Turns named JSON commands into calls on a Dapper-backed repository of AdapterRepositoryEntity
 * records keyed by long, and wraps each result in a JObject. ExecuteAsync validates the command
 * through the base class and then dispatches on the command name to one handler method. Each
 * handler reads only its own fields and passes any ReturnProperties list straight to the
 * repository. Results come back under Model, Models, or Models with TotalCount, and the delete
 * handlers return an empty object.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace CRUD.Models.AdapterRepository
{
    public class AdapterRepositoryCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
    {
        /// <summary>
        /// The only store used by every handler; it takes and returns JObject models and identifies
        /// entities by a long Id.
        /// </summary>
        private readonly ICRUDDapperSimpleRepository<JObject, AdapterRepositoryEntity, long> repository;
        public AdapterRepositoryCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, AdapterRepositoryEntity, long> repository) : base(AdapterRepositoryConfig.Value) { this.repository = repository; }

        /// <summary>
        /// ExecuteAsync is not itself async, so an exception from ValidateCommand or from the
        /// default switch arm reaches the caller directly rather than as a faulted task; the
        /// handler methods are async, so their failures arrive through the returned task.
        /// </summary>
        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
            ValidateCommand(commandName, command);
            // Names match exactly and case-sensitively, so "add" or "Remove" falls to the default
            // arm and raises SALCommandException with code HandlerNotConfigured.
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
                _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'AdapterRepository'"),
            };
        }

        public async Task<JObject> AddAsync(JObject command)
        {
            // Null when the command has no ReturnProperties, otherwise each element is read as a
            // string; the same step opens most handlers below.
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // A fresh object is built from exactly seven fields, so anything else in the command,
            // such as an Id, never reaches the repository; a field absent from the command is sent
            // as null.
            return JObject.FromObject(new { Model = await repository.AddAsync(JObject.FromObject(new { Name = command.Value<string>("Name"), Repo = command.Value<string>("Repo"), MainBranch = command.Value<string>("MainBranch"), Path = command.Value<string>("Path"), Description = command.Value<string>("Description"), CreatedAt = command.Value<DateTime?>("CreatedAt"), UpdatedAt = command.Value<DateTime?>("UpdatedAt") }),returnProperties) });
        }

        public async Task<JObject> AddListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Models must be present as an array; each element is reduced to the same seven fields
            // as in AddAsync, keeping input order.
            return JObject.FromObject(new { Models = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new { Name = x.Value<string>("Name"), Repo = x.Value<string>("Repo"), MainBranch = x.Value<string>("MainBranch"), Path = x.Value<string>("Path"), Description = x.Value<string>("Description"), CreatedAt = x.Value<DateTime?>("CreatedAt"), UpdatedAt = x.Value<DateTime?>("UpdatedAt") })).ToArray(),returnProperties) });
        }

        public async Task<JObject> GetAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // A missing Id reads as 0, and WithVersion counts only when it is explicitly true, so
            // false, null or absent all send false.
            return JObject.FromObject(new { Model = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") == true, returnProperties) });
        }

        public async Task<JObject> GetAllAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            var limit = command.Value<int?>("Limit");
            var withVersion = command.Value<bool?>("WithVersion") == true;
            // Limit picks the overload: Limit 10 calls the form that takes a limit with 10, while
            // no Limit calls the form without one.
            var models = limit.HasValue
                ? await repository.GetAllAsync(limit.Value, withVersion, returnProperties)
                : await repository.GetAllAsync(withVersion, returnProperties);
            return JObject.FromObject(new { Models = models });
        }

        public async Task<JObject> GetListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            return JObject.FromObject(new { Models = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") == true, returnProperties) });
        }

        public async Task<JObject> UpdateAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Model must be a JSON object holding Id; the whole object, Id included, is passed as
            // the new values, and a missing ExpectedVersion becomes null.
            var model = (JObject)command["Model"];
            var options = new UpdateOptions
            {
                Increment = (JObject)command["Increment"],
                Filter = SAL.Schema.Filters.FilterNode.From(command["Filter"]),
                ExpectedVersion = command.Value<long?>("ExpectedVersion"),
                WithVersion = command.Value<bool?>("WithVersion") == true,
            };
            return JObject.FromObject(new { Model = await repository.UpdateAsync(model.Value<long>("Id"), model, options, returnProperties) });
        }

        public async Task<JObject> UpdateListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            var models = command["Models"].Cast<JObject>().ToArray();
            // Ids are taken in the same order as the models, so ids[i] belongs to models[i] when
            // both reach the repository.
            var ids = models.Select(x => x.Value<long>("Id")).ToArray();
            // Null entries stay as empty long? values so positions keep lining up with Models; for
            // example [3, null] becomes {3, null}. Without ExpectedVersions the whole array is
            // null.
            var expectedVersions = command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? new long?() : x.Value<long>()).ToArray();
            return JObject.FromObject(new { Models = await repository.UpdateListAsync(ids, models, expectedVersions, command.Value<bool?>("WithVersion") == true, returnProperties) });
        }

        public async Task<JObject> DeleteAsync(JObject command)
        {
            await repository.DeleteAsync(command.Value<long>("Id"));
            // Nothing from the repository is returned; success is an empty object.
            return new JObject();
        }

        public async Task<JObject> DeleteListAsync(JObject command)
        {
            await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray());
            return new JObject();
        }

        public async Task<JObject> DeleteAllAsync(JObject command)
        {
            // Every field of the command is ignored here.
            await repository.DeleteAllAsync();
            return new JObject();
        }

        public async Task<JObject> QueryFilterAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Limit defaults to 100 and Offset to 0, so a command holding only a Filter is sent as
            // limit 100, offset 0; TotalCount is returned beside the page of models.
            var (models, totalCount) = await repository.QueryFilterAsync(
                SAL.Schema.Filters.FilterNode.From(command["Filter"]),
                command["OrderBy"]?.ToObject<SAL.Schema.Filters.OrderBy>(),
                command.Value<int?>("Limit") ?? 100,
                command.Value<int?>("Offset") ?? 0,
                command.Value<bool?>("WithVersion") == true,
                returnProperties);
            return JObject.FromObject(new { Models = models, TotalCount = totalCount });
        }

        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // OrderBy is deserialized only when present and otherwise passed as null; Default,
            // like WithVersion, is true only when the command says true.
            return JObject.FromObject(new { Model = await repository.QueryFilterFirstAsync(
                SAL.Schema.Filters.FilterNode.From(command["Filter"]),
                command["OrderBy"]?.ToObject<SAL.Schema.Filters.OrderBy>(),
                command.Value<bool?>("Default") == true,
                command.Value<bool?>("WithVersion") == true,
                returnProperties) });
        }

        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Same inputs as QueryFilterFirstAsync except that no OrderBy is passed.
            return JObject.FromObject(new { Model = await repository.QueryFilterSingleAsync(
                SAL.Schema.Filters.FilterNode.From(command["Filter"]),
                command.Value<bool?>("Default") == true,
                command.Value<bool?>("WithVersion") == true,
                returnProperties) });
        }

        public async Task<JObject> ConfigAsync(JObject command) 
        { 
            // Ignores the command and serializes the same static config the base class was built
            // from.
            return JObject.FromObject(AdapterRepositoryConfig.Value); 
        }
    }
}
