/*
 * Carries out every Layer model action against a Dapper-backed repository of LayerEntity rows
 * keyed by long. ExecuteAsync first validates the incoming JSON command against the Layer config,
 * then dispatches by action name to one method per action. Each method reads its arguments from
 * the command and applies defaults for optional flags. It then calls the matching repository
 * method and wraps the result in a JObject under Model, Models or Total, or returns an empty
 * object for deletes.
 */
using Autofac;
using CRUD.Core;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;

namespace CRUD.Models.Layer
{
    public class LayerCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
    {
        /// <summary>
        /// All storage goes through this repository. The executor only maps JSON arguments onto its
        /// calls.
        /// </summary>
        private readonly ICRUDDapperSimpleRepository<JObject, LayerEntity, long> repository;

        public LayerCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, LayerEntity, long> repository) : base(LayerConfig.Value)
        {
            this.repository = repository;
        }

        /// <summary>
        /// This method is not async itself, so a validation failure or an unknown action name
        /// throws at the call rather than faulting the returned task. ValidateCommand runs before
        /// dispatch, so a rejected command never reaches the repository.
        /// </summary>
        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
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
                _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'Layer'")
            };
        }

        public async Task<JObject> AddAsync(JObject command)
        {
            // ReturnProperties is optional and yields null when absent. Otherwise each entry is
            // read as a string and passed to the repository.
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // Only the seven listed fields are copied into a new object, so an Id or any other key
            // in the command is dropped. A missing field is read as null and still serialized as a
            // null property.
            return JObject.FromObject(new { Model = await repository.AddAsync(JObject.FromObject(new { Name = command.Value<string>("Name"), Type = command.Value<string>("Type"), Repo = command.Value<string>("Repo"), Kind = command.Value<string>("Kind"), Description = command.Value<string>("Description"), CreatedAt = command.Value<DateTime?>("CreatedAt"), UpdatedAt = command.Value<DateTime?>("UpdatedAt") }), returnProperties) });
        }

        public async Task<JObject> AddListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // Each element of Models is reduced to the same seven fields as in Add. The Models
            // array must be present, because a missing one makes the Select call fail.
            return JObject.FromObject(new { Models = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new { Name = x.Value<string>("Name"), Type = x.Value<string>("Type"), Repo = x.Value<string>("Repo"), Kind = x.Value<string>("Kind"), Description = x.Value<string>("Description"), CreatedAt = x.Value<DateTime?>("CreatedAt"), UpdatedAt = x.Value<DateTime?>("UpdatedAt") })).ToArray(), returnProperties) });
        }

        public async Task<JObject> GetAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // WithVersion defaults to false when it is absent or null.
            return JObject.FromObject(new { Model = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, returnProperties) });
        }

        public async Task<JObject> GetAllAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            var limit = command.Value<int?>("Limit");
            var withVersion = command.Value<bool?>("WithVersion") ?? false;
            // When Limit is given, the capped overload is used; otherwise the repository overload
            // without a limit is called.
            var page = limit.HasValue ? await repository.GetAllAsync(limit.Value, withVersion, returnProperties) : await repository.GetAllAsync(withVersion, returnProperties);
            return JObject.FromObject(new { Models = page });
        }

        public async Task<JObject> GetListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            return JObject.FromObject(new { Models = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") ?? false, returnProperties) });
        }

        public async Task<JObject> UpdateAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // The target Id is read from inside Model, not from the top level, and the whole
            // Model, Id included, is passed as the change set.
            var Model = (JObject)command["Model"];
            var options = new UpdateOptions
            {
                Increment = (JObject)command["Increment"],
                Filter = FilterNode.From(command["Filter"]),
                ExpectedVersion = command.Value<long?>("ExpectedVersion"),
                WithVersion = command.Value<bool?>("WithVersion") ?? false,
            };
            return JObject.FromObject(new { Model = await repository.UpdateAsync(Model.Value<long>("Id"), Model, options, returnProperties) });
        }

        public async Task<JObject> UpdateListAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            var Models = (JObject[])command["Models"].Cast<JObject>().ToArray();
            // Ids are built in the same order as Models, so Ids[i] belongs to Models[i].
            var Ids = Models.Select(x => x.Value<long>("Id")).ToArray();
            // ExpectedVersions is optional as a whole and for each entry. For example, [3, null]
            // becomes {3, null}, so only the first model carries an expected version.
            var ExpectedVersions = command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? null : (long?)x.Value<long>())?.ToArray();
            return JObject.FromObject(new { Models = await repository.UpdateListAsync(Ids, Models, ExpectedVersions, command.Value<bool?>("WithVersion") ?? false, returnProperties) });
        }

        public async Task<JObject> DeleteAsync(JObject command)
        {
            await repository.DeleteAsync(command.Value<long>("Id"));
            // Deletes return an empty object instead of the removed data.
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
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // Limit defaults to 100 and Offset to 0, so a command with neither passes limit 100
            // and offset 0. OrderBy is optional and stays null when absent.
            var (Models, Total) = await repository.QueryFilterAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, command.Value<bool?>("WithVersion") ?? false, returnProperties);
            // The returned tuple becomes two properties, Models and Total.
            return JObject.FromObject(new { Models, Total });
        }

        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // Default and WithVersion both default to false.
            return JObject.FromObject(new { Model = await repository.QueryFilterFirstAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, returnProperties) });
        }

        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            var returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>())?.ToArray();
            // Works like QueryFilterFirst but takes no OrderBy argument.
            return JObject.FromObject(new { Model = await repository.QueryFilterSingleAsync(FilterNode.From(command["Filter"]), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, returnProperties) });
        }

        public async Task<JObject> ConfigAsync(JObject command)
        {
            // The command is ignored, and the result is the Layer model configuration serialized
            // to JSON.
            return JObject.FromObject(LayerConfig.Value);
        }

    }
}
