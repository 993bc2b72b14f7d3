/*
 * Exposes IssueLink records as JSON commands over a CRUD repository. Each REST handler class is
 * registered under an "IssueLink.<Action>" command name. It looks up the "IssueLink" service from
 * the service manager on every call and forwards a fixed action name with the raw command. The
 * executor validates the command against IssueLinkConfig.Value, picks a method by action name,
 * reads that method's fields from the JSON, and calls the repository. Results are wrapped as
 * {model}, {models}, {models, count} or an empty object.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;

namespace CRUD.Models.IssueLink
{
    /// <summary>
    /// Turns a named JSON command into one repository call and wraps the result as a JObject.
    /// </summary>
    public class IssueLinkCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
    {
        /// <summary>
        /// Holds IssueLink rows keyed by long, and accepts and returns them as JObject.
        /// </summary>
        private readonly ICRUDDapperSimpleRepository<JObject, IssueLinkEntity, long> repository;
        /// <summary>
        /// Hands IssueLinkConfig.Value to the validation base, so command validation uses the same
        /// config that ConfigAsync returns.
        /// </summary>
        public IssueLinkCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, IssueLinkEntity, long> repository) : base(IssueLinkConfig.Value)
        {
            this.repository = repository;
        }
        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
            // Validation runs before the switch, so an exception it throws stops the command
            // before any repository call, including for names that would hit the default arm.
            ValidateCommand(commandName, command);
            // Only these six names are routed; any other name throws SALCommandException with code
            // HandlerNotConfigured and a message naming the action and the model.
            return commandName switch
            {
                "Add" => AddAsync(command),
                "Get" => GetAsync(command),
                "Delete" => DeleteAsync(command),
                "QueryFilter" => QueryFilterAsync(command),
                "QueryFilterSingle" => QueryFilterSingleAsync(command),
                "Config" => ConfigAsync(command),

                _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'IssueLink'")
            };
        }
        public async Task<JObject> AddAsync(JObject command)
        {
            // Copies exactly five fields into a new object, so any other property in the command
            // is dropped. A missing FromId or ToId reads as 0 through Value<long>. A missing
            // ReturnProperties passes a null array rather than an empty one.
            return JObject.FromObject((new { model = await repository.AddAsync(JObject.FromObject(new
            {
                FromId = command.Value<long>("FromId"),
                ToId = command.Value<long>("ToId"),
                Kind = command.Value<string>("Kind"),
                AuthId = command.Value<long?>("AuthId"),
                CreatedAt = command.Value<DateTime?>("CreatedAt")
            }), command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray()) }));
        }
        public async Task<JObject> AddListAsync(JObject command)
        {
            // Builds each element of Models with the same five-field projection as AddAsync.
            // Models must be present, because unlike ReturnProperties it has no null-conditional
            // guard.
            return JObject.FromObject((new { models = await repository.AddListAsync(command["Models"].Select(x => JObject.FromObject(new
            {
                FromId = x.Value<long>("FromId"),
                ToId = x.Value<long>("ToId"),
                Kind = x.Value<string>("Kind"),
                AuthId = x.Value<long?>("AuthId"),
                CreatedAt = x.Value<DateTime?>("CreatedAt")
            })).ToArray(), command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray()) }));
        }
        public async Task<JObject> GetAsync(JObject command)
        {
            // A missing WithVersion means false; a missing Id reads as 0.
            return JObject.FromObject((new { model = await repository.GetAsync(command.Value<long>("Id"), command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray()) }));
        }
        public async Task<JObject> GetAllAsync(JObject command)
        {
            // A Limit of 50 calls the overload that takes a limit with 50. An absent or null Limit
            // fails the pattern match and calls the overload without one.
            return JObject.FromObject((new
            {
                models = command.Value<int?>("Limit") is int limit
                    ? await repository.GetAllAsync(limit, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray())
                    : await repository.GetAllAsync(command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray())
            }));
        }
        public async Task<JObject> GetListAsync(JObject command)
        {
            // Ids must be present; each element is read as a long and sent as one array.
            return JObject.FromObject((new { models = await repository.GetListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray(), command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray()) }));
        }
        public async Task<JObject> UpdateAsync(JObject command)
        {
            // The Id to update is taken from inside Model, and the same Model object, Id included,
            // is passed as the new values.
            JObject model = (JObject)command["Model"];
            // Increment, Filter and ExpectedVersion are optional. FilterNode.From gets the raw
            // Filter token, which is null when absent, and ExpectedVersion stays null unless
            // given.
            return JObject.FromObject((new { model = await repository.UpdateAsync(model.Value<long>("Id"), model, new UpdateOptions

            {
                Increment = (JObject)command["Increment"],
                Filter = FilterNode.From(command["Filter"]),
                ExpectedVersion = command.Value<long?>("ExpectedVersion"),
                WithVersion = command.Value<bool?>("WithVersion") ?? false
            }, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray()) }));
        }
        public async Task<JObject> UpdateListAsync(JObject command)
        {
            // Each entry of Models is cast to JObject, so an entry that is not a JSON object
            // throws InvalidCastException before any update.
            JObject[] models = (command["Models"] as IEnumerable<JToken>).Cast<JObject>().ToArray();
            // The ids array keeps the order of models, so the repository can pair them by index.
            long[] ids = models.Select(x => x.Value<long>("Id")).ToArray();
            // Explicit JSON nulls stay null, so [3, null] becomes {3, null} and only the first
            // model carries an expected version. If ExpectedVersions is absent, the whole array is
            // null.
            long?[] versions = command["ExpectedVersions"]?.Select(x => x.Type == JTokenType.Null ? (long?)null : x.Value<long?>()).ToArray();
            return JObject.FromObject((new { models = await repository.UpdateListAsync(ids, models, versions, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray()) }));
        }
        public async Task<JObject> DeleteAsync(JObject command)
        {
            // Nothing from the deletion is returned; success is signalled by an empty object.
            await repository.DeleteAsync(command.Value<long>("Id"));
            return new JObject();
        }
        public async Task<JObject> DeleteListAsync(JObject command)
        {
            // Ids must be present, as in GetListAsync.
            await repository.DeleteListAsync(command["Ids"].Select(x => x.Value<long>()).ToArray());
            return new JObject();
        }
        public async Task<JObject> DeleteAllAsync(JObject command)
        {
            // Reads nothing from the command and calls DeleteAllAsync without an argument.
            await repository.DeleteAllAsync();
            return new JObject();
        }
        public async Task<JObject> QueryFilterAsync(JObject command)
        {
            // Limit defaults to 100 and Offset to 0. A command with only Offset 200 therefore asks
            // for up to 100 models after the first 200. OrderBy is deserialized only when present.
            var (models, count) = await repository.QueryFilterAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(),
                command.Value<int?>("Limit") ?? 100, command.Value<int?>("Offset") ?? 0, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray());
            // Returns both the models and the count the repository gave back, under the names
            // models and count.
            return JObject.FromObject(new { models, count });
        }
        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            // Like QueryFilterAsync but asks for one model. Default is sent as false unless the
            // command sets it.
            return JObject.FromObject(new
            {
                model = await repository.QueryFilterFirstAsync(FilterNode.From(command["Filter"]), command["OrderBy"]?.ToObject<OrderBy>(),
                command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray())
            });
        }
        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            // Takes no OrderBy, unlike QueryFilterFirstAsync; the Default and WithVersion flags
            // both fall back to false.
            return JObject.FromObject((new { model = await repository.QueryFilterSingleAsync(FilterNode.From(command["Filter"]), command.Value<bool?>("Default") ?? false, command.Value<bool?>("WithVersion") ?? false, command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray()) }));
        }
        public async Task<JObject> ConfigAsync(JObject command)
        {
            // The command is ignored; the config object itself is serialized.
            return JObject.FromObject(IssueLinkConfig.Value);
        }
    }

    /// <summary>
    /// Binds the REST command IssueLink.Add to the executor's Add action. The handlers below follow
    /// the same pattern and differ only in the action name.
    /// </summary>
    [Command("IssueLink.Add", Exposure.Rest)]
    public class IssueLinkAddCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        /// <summary>
        /// The service is fetched from this manager on every call rather than kept, so a model
        /// loaded after construction is still found.
        /// </summary>
        private readonly ICRUDServiceManager _manager;
        public IssueLinkAddCommandHandler(ICRUDServiceManager manager) : base(IssueLinkConfig.Value) { _manager = manager; }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // If no service is registered as IssueLink, this throws SALCommandException with code
            // ModelNotLoaded before any action runs.
            return await (_manager.GetService("IssueLink") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'IssueLink' не загружена в рантайме"))
                .ExecuteAsync("Add", command);
        }
        /// <summary>
        /// Builds the request schema for Add from the config kept by the validation base. Returning
        /// null from GetResultSchema means no result schema is declared.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) { return CommandSchemas.Of(_config, "Add"); }
        public PropertyConfig[] GetResultSchema(string commandName) { return null; }
    }
    /// <summary>
    /// Forwards IssueLink.Get to the Get action, which reads Id, WithVersion and ReturnProperties.
    /// </summary>
    [Command("IssueLink.Get", Exposure.Rest)]
    public class IssueLinkGetCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public IssueLinkGetCommandHandler(ICRUDServiceManager manager) : base(IssueLinkConfig.Value) { _manager = manager; }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("IssueLink") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'IssueLink' не загружена в рантайме"))
                .ExecuteAsync("Get", command);
        }
        public PropertyConfig[] GetCommandSchema(string commandName) { return CommandSchemas.Of(_config, "Get"); }
        public PropertyConfig[] GetResultSchema(string commandName) { return null; }
    }
    /// <summary>
    /// Forwards IssueLink.Delete to the Delete action, which returns an empty object.
    /// </summary>
    [Command("IssueLink.Delete", Exposure.Rest)]
    public class IssueLinkDeleteCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public IssueLinkDeleteCommandHandler(ICRUDServiceManager manager) : base(IssueLinkConfig.Value) { _manager = manager; }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("IssueLink") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'IssueLink' не загружена в рантайме"))
                .ExecuteAsync("Delete", command);
        }
        public PropertyConfig[] GetCommandSchema(string commandName) { return CommandSchemas.Of(_config, "Delete"); }
        public PropertyConfig[] GetResultSchema(string commandName) { return null; }
    }
    /// <summary>
    /// Forwards IssueLink.QueryFilter to the QueryFilter action, which pages with Limit and Offset
    /// defaults of 100 and 0.
    /// </summary>
    [Command("IssueLink.QueryFilter", Exposure.Rest)]
    public class IssueLinkQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public IssueLinkQueryFilterCommandHandler(ICRUDServiceManager manager) : base(IssueLinkConfig.Value) { _manager = manager; }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("IssueLink") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'IssueLink' не загружена в рантайме"))
                .ExecuteAsync("QueryFilter", command);
        }
        public PropertyConfig[] GetCommandSchema(string commandName) { return CommandSchemas.Of(_config, "QueryFilter"); }
        public PropertyConfig[] GetResultSchema(string commandName) { return null; }
    }
    /// <summary>
    /// Forwards IssueLink.QueryFilterSingle to the QueryFilterSingle action, which takes no
    /// OrderBy.
    /// </summary>
    [Command("IssueLink.QueryFilterSingle", Exposure.Rest)]
    public class IssueLinkQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public IssueLinkQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(IssueLinkConfig.Value) { _manager = manager; }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("IssueLink") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'IssueLink' не загружена в рантайме"))
                .ExecuteAsync("QueryFilterSingle", command);
        }
        public PropertyConfig[] GetCommandSchema(string commandName) { return CommandSchemas.Of(_config, "QueryFilterSingle"); }
        public PropertyConfig[] GetResultSchema(string commandName) { return null; }
    }
    /// <summary>
    /// Forwards IssueLink.Config to the Config action. The command body is still validated by
    /// ExecuteAsync, but ConfigAsync does not read it.
    /// </summary>
    [Command("IssueLink.Config", Exposure.Rest)]
    public class IssueLinkConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public IssueLinkConfigCommandHandler(ICRUDServiceManager manager) : base(IssueLinkConfig.Value) { _manager = manager; }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            return await (_manager.GetService("IssueLink") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'IssueLink' не загружена в рантайме"))
                .ExecuteAsync("Config", command);
        }
        public PropertyConfig[] GetCommandSchema(string commandName) { return CommandSchemas.Of(_config, "Config"); }
        public PropertyConfig[] GetResultSchema(string commandName) { return null; }
    }

}
