/*
 * Routes six Event commands, each bound by its SalCommandName attribute, through one shared flow.
 * The flow validates the incoming JObject for a named operation, fetches the "Event" service from
 * the CRUD manager, runs the same operation name on it, and publishes the returned data with
 * status "Success". Any exception in that path, including a missing service, is caught and
 * published as a "Fatal" error DTO rather than propagating. The handlers differ only in the
 * operation string and in the command schema they expose; every result schema is empty.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;
using Newtonsoft.Json.Linq;
using Autofac;

namespace CRUD.Event
{
    /// <summary>
    /// Handles Events.Get, a command carrying an integer Id, and passes the command unchanged to
    /// the service's "Get" operation.
    /// </summary>
    [SalCommandName("Events.Get")]
    public class EventGetCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        /// <summary>
        /// Resolved on every Handle call rather than at construction, so the Event service is
        /// looked up only after the command has passed validation.
        /// </summary>
        private readonly ICRUDServiceManager _manager;
        /// <summary>
        /// The same client instance is also passed to the base class; in this class it is used only
        /// to publish success and error results.
        /// </summary>
        private readonly ISalClient _salClient;

        public EventGetCommandHandler (ICRUDServiceManager manager, ISalClient salClient) : base (salClient, EventConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// If ValidateCommand returns false, this method publishes nothing itself and simply
        /// returns. Otherwise a null service becomes a ModelNotLoaded exception through the throw
        /// expression, which reaches the catch below like any service failure.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // The same operation string is used for validation and for ExecuteAsync; changing
                // one without the other would validate against a different operation than the one
                // that runs.
                if (await ValidateCommand("Get", command, commandContext))
                {
                    var handler = (_manager.GetService("Event")
                        ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме"));
                    var data = await handler.ExecuteAsync("Get", command);
                    // If publishing the success result throws, the catch publishes a second, Fatal
                    // result for the same context.
                    await _salClient.PublishResultAsync(data, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                // Catches every exception type. If this publish itself throws, that exception
                // escapes Handle to its caller.
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// commandName is ignored. Id is declared but not required, and JSON Schema allows unlisted
        /// properties by default. So {} and {"Id": 5, "x": 1} both pass, while {"Id": "5"} fails
        /// because a string is not an integer.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    { "Id", new JSchema { Type = JSchemaType.Integer } }
                }
            };
        }

        /// <summary>
        /// An empty schema places no constraint, so any result value matches it.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            var schema = new JSchema();
            return schema;
        }

    }

    /// <summary>
    /// Handles Events.GetAll and forwards the command to the service's "GetAll" operation, using
    /// the same flow as the Get handler.
    /// </summary>
    [SalCommandName("Events.GetAll")]
    public class EventGetAllCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        /// <summary>
        /// Same wiring as the Get handler: EventConfig.Value goes to the base constructor alongside
        /// the client.
        /// </summary>
        public EventGetAllCommandHandler (ICRUDServiceManager manager, ISalClient salClient) : base (salClient, EventConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("GetAll", command, commandContext))
                {
                    var handler = (_manager.GetService("Event")
                        ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме"));
                    var data = await handler.ExecuteAsync("GetAll", command);
                    await _salClient.PublishResultAsync(data, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Only requires the command to be a JSON object; any properties, or none, are accepted.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object
            };
        }

        /// <summary>
        /// Same empty result schema as the other handlers: any value matches.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            var schema = new JSchema();
            return schema;
        }

    }

    /// <summary>
    /// Handles Events.GetList, a command with an Ids array, and runs the service's "GetList"
    /// operation on it.
    /// </summary>
    [SalCommandName("Events.GetList")]
    public class EventGetListCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public EventGetListCommandHandler (ICRUDServiceManager manager, ISalClient salClient) : base (salClient, EventConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("GetList", command, commandContext))
                {
                    var handler = (_manager.GetService("Event")
                        ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме"));
                    var data = await handler.ExecuteAsync("GetList", command);
                    await _salClient.PublishResultAsync(data, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// A single schema in Items applies to every array element, so {"Ids": [1, 2, 3]} passes
        /// and {"Ids": [1, "a"]} fails. An empty array passes, and so does a command with no Ids at
        /// all, since nothing is required.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    { "Ids", new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Integer } } } }
                }
            };
        }

        public JSchema GetResultSchema(string commandName)
        {
            var schema = new JSchema();
            return schema;
        }

    }

    /// <summary>
    /// Handles Events.QueryFilter, forwarding Filter, Limit, Offset and OrderBy unchanged to the
    /// service's "QueryFilter" operation.
    /// </summary>
    [SalCommandName("Events.QueryFilter")]
    public class EventQueryFilterCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public EventQueryFilterCommandHandler (ICRUDServiceManager manager, ISalClient salClient) : base (salClient, EventConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("QueryFilter", command, commandContext))
                {
                    var handler = (_manager.GetService("Event")
                        ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме"));
                    var data = await handler.ExecuteAsync("QueryFilter", command);
                    await _salClient.PublishResultAsync(data, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Filter is a group with Operator (And or Or) and Conditions. Each condition is either a
        /// leaf with Name, Type, Compare and Value, or a nested group. Only the first level of
        /// nesting is typed, because the nested group's Conditions is any array. Neither AnyOf
        /// branch lists required properties, so any object matches. Example that passes:
        /// {"Filter":{"Operator":"Or","Conditions":[{"Name":"Id","Compare":"In","Value":[1,2]}]},"Limit":20}.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            // Defaults such as Limit 10, Offset 0 and Operator And are schema annotations, and
            // schema validation does not insert them into the command. Limit and Offset have no
            // minimum, so -1 passes. OrderBy may be null, but when it is an object both Name and
            // Desc are required: {"Name":"Id"} alone fails.
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    { "Filter", new JSchema { Type = JSchemaType.Object | JSchemaType.Null, Properties = { { "Operator", new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } } }, { "Conditions", new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Object, AnyOf = { new JSchema { Type = JSchemaType.Object, Properties = { { "Name", new JSchema { Type = JSchemaType.String, Default = "Id" } }, { "Type", new JSchema { Type = JSchemaType.String, Default = "long" } }, { "Compare", new JSchema { Type = JSchemaType.String, Default = "Equal", Enum = { "Equal", "NotEqual", "LessThan", "LessThanOrEqual", "GreaterThan", "GreaterThanOrEqual", "StartsWith", "Contains", "EndsWith", "NotStartsWith", "NotContains", "NotEndsWith", "Regex", "NotRegex", "RegexCase", "NotRegexCase", "In", "NotIn", "IsNull", "IsNotNull", "Between", "NotBetween", "JsonIn", "JsonNotIn", "JsonPath", "JsonArrayIn", "JsonArrayNotIn" } } }, { "Value", new JSchema { Type = JSchemaType.Number | JSchemaType.Integer | JSchemaType.String | JSchemaType.Boolean | JSchemaType.Object | JSchemaType.Array | JSchemaType.Null, Default = 1 } } } }, new JSchema { Type = JSchemaType.Object, Properties = { { "Operator", new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } } }, { "Conditions", new JSchema { Type = JSchemaType.Array } } } } } } } } } } } },
                    { "Limit", new JSchema { Type = JSchemaType.Integer | JSchemaType.Null, Default = 10 } },
                    { "Offset", new JSchema { Type = JSchemaType.Integer | JSchemaType.Null, Default = 0 } },
                    { "OrderBy", new JSchema { Type = JSchemaType.Object | JSchemaType.Null, Required = { "Name", "Desc" }, Properties = { { "Name", new JSchema { Type = JSchemaType.String, Default = "Id" } }, { "Desc", new JSchema { Type = JSchemaType.Boolean, Default = true } } } } }
                }
            };
        }

        /// <summary>
        /// Empty result schema, as for the other handlers.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            var schema = new JSchema();
            return schema;
        }

    }

    /// <summary>
    /// Handles Events.QueryFilterFirst. Its command reuses the QueryFilter shape for Filter and
    /// OrderBy, has no Limit or Offset, and adds a Default flag.
    /// </summary>
    [SalCommandName("Events.QueryFilterFirst")]
    public class EventQueryFilterFirstCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        /// <summary>
        /// Same wiring as the other handlers, with the client shared between this class and its
        /// base.
        /// </summary>
        public EventQueryFilterFirstCommandHandler (ICRUDServiceManager manager, ISalClient salClient) : base (salClient, EventConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("QueryFilterFirst", command, commandContext))
                {
                    var handler = (_manager.GetService("Event")
                        ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме"));
                    var data = await handler.ExecuteAsync("QueryFilterFirst", command);
                    await _salClient.PublishResultAsync(data, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// The Filter definition repeats the QueryFilter one word for word. A change to the allowed
        /// Compare values or to the condition shape has to be made in all three query handlers to
        /// keep them in step. Default accepts a boolean or null and is annotated false.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    { "Filter", new JSchema { Type = JSchemaType.Object | JSchemaType.Null, Properties = { { "Operator", new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } } }, { "Conditions", new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Object, AnyOf = { new JSchema { Type = JSchemaType.Object, Properties = { { "Name", new JSchema { Type = JSchemaType.String, Default = "Id" } }, { "Type", new JSchema { Type = JSchemaType.String, Default = "long" } }, { "Compare", new JSchema { Type = JSchemaType.String, Default = "Equal", Enum = { "Equal", "NotEqual", "LessThan", "LessThanOrEqual", "GreaterThan", "GreaterThanOrEqual", "StartsWith", "Contains", "EndsWith", "NotStartsWith", "NotContains", "NotEndsWith", "Regex", "NotRegex", "RegexCase", "NotRegexCase", "In", "NotIn", "IsNull", "IsNotNull", "Between", "NotBetween", "JsonIn", "JsonNotIn", "JsonPath", "JsonArrayIn", "JsonArrayNotIn" } } }, { "Value", new JSchema { Type = JSchemaType.Number | JSchemaType.Integer | JSchemaType.String | JSchemaType.Boolean | JSchemaType.Object | JSchemaType.Array | JSchemaType.Null, Default = 1 } } } }, new JSchema { Type = JSchemaType.Object, Properties = { { "Operator", new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } } }, { "Conditions", new JSchema { Type = JSchemaType.Array } } } } } } } } } } } },
                    { "Default", new JSchema { Type = JSchemaType.Boolean | JSchemaType.Null, Default = false } },
                    { "OrderBy", new JSchema { Type = JSchemaType.Object | JSchemaType.Null, Required = { "Name", "Desc" }, Properties = { { "Name", new JSchema { Type = JSchemaType.String, Default = "Id" } }, { "Desc", new JSchema { Type = JSchemaType.Boolean, Default = true } } } } }
                }
            };
        }

        /// <summary>
        /// Empty result schema, so any value the service returns matches.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            var schema = new JSchema();
            return schema;
        }

    }

    /// <summary>
    /// Handles Events.QueryFilterSingle with the same Filter and Default fields as
    /// QueryFilterFirst. No OrderBy is declared, yet one would still pass, since unlisted
    /// properties are allowed.
    /// </summary>
    [SalCommandName("Events.QueryFilterSingle")]
    public class EventQueryFilterSingleCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public EventQueryFilterSingleCommandHandler (ICRUDServiceManager manager, ISalClient salClient) : base (salClient, EventConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("QueryFilterSingle", command, commandContext))
                {
                    var handler = (_manager.GetService("Event")
                        ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме"));
                    // The service result is published unchanged as the success payload.
                    var data = await handler.ExecuteAsync("QueryFilterSingle", command);
                    await _salClient.PublishResultAsync(data, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// As with the other query schemas, a null Filter passes because its type includes Null. A
        /// command of {} also passes.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    { "Filter", new JSchema { Type = JSchemaType.Object | JSchemaType.Null, Properties = { { "Operator", new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } } }, { "Conditions", new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Object, AnyOf = { new JSchema { Type = JSchemaType.Object, Properties = { { "Name", new JSchema { Type = JSchemaType.String, Default = "Id" } }, { "Type", new JSchema { Type = JSchemaType.String, Default = "long" } }, { "Compare", new JSchema { Type = JSchemaType.String, Default = "Equal", Enum = { "Equal", "NotEqual", "LessThan", "LessThanOrEqual", "GreaterThan", "GreaterThanOrEqual", "StartsWith", "Contains", "EndsWith", "NotStartsWith", "NotContains", "NotEndsWith", "Regex", "NotRegex", "RegexCase", "NotRegexCase", "In", "NotIn", "IsNull", "IsNotNull", "Between", "NotBetween", "JsonIn", "JsonNotIn", "JsonPath", "JsonArrayIn", "JsonArrayNotIn" } } }, { "Value", new JSchema { Type = JSchemaType.Number | JSchemaType.Integer | JSchemaType.String | JSchemaType.Boolean | JSchemaType.Object | JSchemaType.Array | JSchemaType.Null, Default = 1 } } } }, new JSchema { Type = JSchemaType.Object, Properties = { { "Operator", new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } } }, { "Conditions", new JSchema { Type = JSchemaType.Array } } } } } } } } } } } },
                    { "Default", new JSchema { Type = JSchemaType.Boolean | JSchemaType.Null, Default = false } }
                }
            };
        }

        /// <summary>
        /// Empty result schema again; any value matches.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            var schema = new JSchema();
            return schema;
        }

    }

}
