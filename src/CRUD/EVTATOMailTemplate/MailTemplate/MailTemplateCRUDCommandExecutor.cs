/*
 * Serves the MailTemplate model's JSON commands: validation against MailTemplateConfig.Value,
 * dispatch by exact name, then one repository call per command with the answer wrapped in a
 * JObject. It offers Delete but has no Get, GetAll or GetList arm, so those names throw
 * HandlerNotConfigured. The handlers share only the injected repository.
 */
using System.Linq;
using System.Threading.Tasks;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;

namespace CRUD.Models.MailTemplate
{
    // CRUD-исполнитель команд модели MailTemplate
    public class MailTemplateCRUDCommandExecutor : BaseModelValidation, ICRUDCommandExecutor
    {
        private readonly ICRUDDapperSimpleRepository<JObject, MailTemplateEntity, long> repository;

        public MailTemplateCRUDCommandExecutor(ICRUDDapperSimpleRepository<JObject, MailTemplateEntity, long> repository) : base(MailTemplateConfig.Value)
        {
            this.repository = repository;
        }

        public Task<JObject> ExecuteAsync(string commandName, JObject command)
        {
            // Runs before dispatch, so any exception it throws reaches the caller synchronously,
            // before any repository call is made.
            base.ValidateCommand(commandName, command);
            return commandName switch
            {
                "Add" => AddAsync(command),
                "QueryFilter" => QueryFilterAsync(command),
                "QueryFilterFirst" => QueryFilterFirstAsync(command),
                "QueryFilterSingle" => QueryFilterSingleAsync(command),
                "Update" => UpdateAsync(command),
                "Delete" => DeleteAsync(command),
                "Config" => ConfigAsync(command),
                _ => throw new SALCommandException("HandlerNotConfigured", $"Действие '{commandName}' не входит в Handlers модели 'MailTemplate'")
            };
        }

        public async Task<JObject> AddAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Builds the row from seven named fields only; a missing HtmlBody reads as false
            // because it is taken as a non-nullable bool, while missing strings or Data read as
            // null.
            var result = new
            {
                Model = await repository.AddAsync(JObject.FromObject(new
                {
                    Name = command.Value<string>("Name"),
                    Subject = command.Value<string>("Subject"),
                    Html = command.Value<string>("Html"),
                    Text = command.Value<string>("Text"),
                    Body = command.Value<string>("Body"),
                    HtmlBody = command.Value<bool>("HtmlBody"),
                    Data = command.Value<JObject>("Data")
                }), returnProperties)
            };
            return JObject.FromObject(result);
        }

        public async Task<JObject> UpdateAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Model must be a JSON object carrying Id; the cast fails for other token kinds, and
            // the whole object is sent as the change set with the options alongside.
            JObject model = (JObject)command["Model"];
            var options = new UpdateOptions
            {
                Increment = (JObject)command["Increment"],
                Filter = FilterNode.From(command["Filter"]),
                ExpectedVersion = command.Value<long?>("ExpectedVersion"),
                WithVersion = command.Value<bool?>("WithVersion") ?? false
            };
            var result = new { Model = await repository.UpdateAsync(model.Value<long>("Id"), model, options, returnProperties) };
            return JObject.FromObject(result);
        }

        public async Task<JObject> DeleteAsync(JObject command)
        {
            // Deletes by the top-level Id, unlike Update, which reads Id from inside Model; once
            // the call completes the response is an object with no fields.
            await repository.DeleteAsync(command.Value<long>("Id"));
            return new JObject();
        }

        public async Task<JObject> QueryFilterAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // Without Limit or Offset this returns the first 100 matches from offset 0, together
            // with the repository's total.
            var (models, total) = await repository.QueryFilterAsync(FilterNode.From(command["Filter"]),
                command["OrderBy"]?.ToObject<OrderBy>(),
                command.Value<int?>("Limit") ?? 100,
                command.Value<int?>("Offset") ?? 0,
                command.Value<bool?>("WithVersion") ?? false,
                returnProperties);
            return JObject.FromObject(new { Models = models, TotalCount = total });
        }

        public async Task<JObject> QueryFilterFirstAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            // The Default flag, false unless given, is passed straight to the repository together
            // with an optional OrderBy.
            var model = await repository.QueryFilterFirstAsync(FilterNode.From(command["Filter"]),
                command["OrderBy"]?.ToObject<OrderBy>(),
                command.Value<bool?>("Default") ?? false,
                command.Value<bool?>("WithVersion") ?? false,
                returnProperties);
            return JObject.FromObject(new { Model = model });
        }

        public async Task<JObject> QueryFilterSingleAsync(JObject command)
        {
            string[] returnProperties = command["ReturnProperties"]?.Select(x => x.Value<string>()).ToArray();
            var model = await repository.QueryFilterSingleAsync(FilterNode.From(command["Filter"]),
                command.Value<bool?>("Default") ?? false,
                command.Value<bool?>("WithVersion") ?? false,
                returnProperties);
            return JObject.FromObject(new { Model = model });
        }

        public async Task<JObject> ConfigAsync(JObject command)
        {
            // Returns the same static configuration used for validation; the command argument is
            // not read.
            return JObject.FromObject(MailTemplateConfig.Value);
        }
    }
}
