/*
 * Exposes six bus commands over the "BackProcessHandler" CRUD model, with one handler class per
 * command. Every handler takes the same path: it validates the incoming JObject under an operation
 * name, asks the service manager for the model's service, runs the same-named operation on it, and
 * publishes the returned value with status "Success". Any exception thrown along that path is
 * turned into an error DTO tagged "Fatal", and that DTO is published in place of a result. Each
 * class also describes its accepted input as a JSON schema and returns an empty result schema. The
 * handlers share no state with each other; each holds only its injected manager and client.
 */
using System;
using System.Threading.Tasks;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;

namespace CRUD.BackProcessHandler
{
    /// <summary>
    /// The bus name "BackProcessHandlers.GetList" and the bare operation string "GetList" used
    /// below are written separately, so each must be edited on its own if either changes.
    /// </summary>
    [SalCommandName("BackProcessHandlers.GetList")]
    public class BackProcessHandlerGetListCommandHandler
        : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        /// <summary>
        /// Queried on every call rather than once in the constructor, so each command sees whatever
        /// service the manager holds at that moment.
        /// </summary>
        private readonly ICRUDServiceManager _manager;
        /// <summary>
        /// Also handed to the base class, so the same client is used for validation and for
        /// publishing here.
        /// </summary>
        private readonly ISalClient _salClient;

        /// <summary>
        /// The base receives the client and BackProcessHandlerConfig.Value, and it provides
        /// ValidateCommand.
        /// </summary>
        public BackProcessHandlerGetListCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, BackProcessHandlerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// executingContext is accepted for the interface but is not read. Outcomes are success
        /// published, error published, or silent return after failed validation.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // On false, Handle returns without publishing anything itself. Validation runs
                // before the service lookup, so a rejected command never reaches the model.
                if (!await ValidateCommand("GetList", command, commandContext))
                {
                    return;
                }

                // A null service means the model is not loaded. The exception thrown here is
                // caught below and reported like any other failure, not left to escape.
                var service = _manager.GetService("BackProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'BackProcessHandler' не загружена в рантайме");
                // The command object is passed through untouched, so the service sees exactly the
                // fields the caller sent, including any not named in the schema.
                var result = await service.ExecuteAsync("GetList", command);

                // Kept inside the try, so a failure while publishing the success result is also
                // reported through the Fatal path.
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception ex)
            {
                // Every exception type, whether from validation, lookup or the service, gets the
                // same "Fatal" category.
                var errorMessage = SalError.ToDto(ex, "Fatal");
                // This publish has no surrounding handler, so an exception thrown here propagates
                // out of Handle to its caller.
                await _salClient.PublishResultAsync(errorMessage, commandContext);
            }
        }

        /// <summary>
        /// commandName is ignored. Ids is optional because nothing is listed as required, so {}
        /// passes. {"Ids":[1,2,3]} passes, but {"Ids":["1"]} fails on the string item.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema {
                Type = JSchemaType.Object,
                Properties = {
                    ["Ids"] = new JSchema {
                        Type = JSchemaType.Array,
                        Items = { new JSchema { Type = JSchemaType.Integer } }
                    }
                }
            };
        }
        /// <summary>
        /// An empty schema constrains nothing, so any result shape is accepted.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }

    /// <summary>
    /// Same flow as the GetList handler, but it runs the "GetAll" operation.
    /// </summary>
    [SalCommandName("BackProcessHandlers.GetAll")]
    public class BackProcessHandlerGetAllCommandHandler
        : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public BackProcessHandlerGetAllCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, BackProcessHandlerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Identical control flow to the other handlers, so a change to error handling here has to
        /// be repeated in each class.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (!await ValidateCommand("GetAll", command, commandContext))
                {
                    return;
                }

                var service = _manager.GetService("BackProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'BackProcessHandler' не загружена в рантайме");
                var result = await service.ExecuteAsync("GetAll", command);

                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception ex)
            {
                var errorMessage = SalError.ToDto(ex, "Fatal");
                await _salClient.PublishResultAsync(errorMessage, commandContext);
            }
        }

        /// <summary>
        /// Only the top-level type is fixed. Any JSON object, including {}, is accepted, while
        /// arrays or scalars are rejected.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema { Type = JSchemaType.Object };
        }
        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }

    /// <summary>
    /// Runs "QueryFilterFirst" through the same validate, look up, execute and publish sequence.
    /// </summary>
    [SalCommandName("BackProcessHandlers.QueryFilterFirst")]
    public class BackProcessHandlerQueryFilterFirstCommandHandler
        : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public BackProcessHandlerQueryFilterFirstCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, BackProcessHandlerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// The filter is not parsed here. Its shape is only described by the schema below, and the
        /// service interprets it.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (!await ValidateCommand("QueryFilterFirst", command, commandContext))
                {
                    return;
                }

                var service = _manager.GetService("BackProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'BackProcessHandler' не загружена в рантайме");
                var result = await service.ExecuteAsync("QueryFilterFirst", command);

                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception ex)
            {
                var errorMessage = SalError.ToDto(ex, "Fatal");
                await _salClient.PublishResultAsync(errorMessage, commandContext);
            }
        }

        /// <summary>
        /// Every top-level property is optional. Filter and OrderBy may be explicit nulls, and
        /// Default is null or a boolean. When OrderBy is an object it must carry both Name and
        /// Desc, e.g. {"Name":"Id","Desc":true}. The Default values are annotations, and Json.NET
        /// Schema validation does not insert them into the command.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema {
                Type = JSchemaType.Object,
                Properties = {
                    ["Filter"] = new JSchema {
                        Type = JSchemaType.Object | JSchemaType.Null,
                        Properties = {
                            ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } },
                            ["Conditions"] = new JSchema {
                                Type = JSchemaType.Array,
                                Items = { new JSchema {
                                    // Each condition must be an object that satisfies at least one
                                    // of two shapes: a leaf comparison or a nested group with its
                                    // own Operator and Conditions. Neither shape lists required
                                    // properties, so matching rests only on the types and enums of
                                    // the properties that are present.
                                    Type = JSchemaType.Object,
                                    AnyOf = {
                                        new JSchema{
                                            // Together the defaults sketch the leaf
                                            // {"Name":"Id","Type":"long","Compare":"Equal","Value":1}.
                                            // Value allows every JSON type, so the schema does not
                                            // tie the kind of Value to the chosen Compare.
                                            Type = JSchemaType.Object,
                                            Properties = {
                                                ["Name"] = new JSchema { Type= JSchemaType.String, Default="Id"},
                                                ["Type"] = new JSchema { Type= JSchemaType.String, Default="long"},
                                                ["Compare"] = new JSchema {
                                                    Type= JSchemaType.String,
                                                    Default="Equal",
                                                    Enum = { "Equal", "NotEqual", "LessThan", "LessThanOrEqual", "GreaterThan", "GreaterThanOrEqual", "StartsWith", "Contains", "EndsWith", "NotStartsWith", "NotContains", "NotEndsWith", "Regex", "NotRegex", "RegexCase", "NotRegexCase", "In", "NotIn", "IsNull", "IsNotNull", "Between", "NotBetween", "JsonIn", "JsonNotIn", "JsonPath", "JsonArrayIn", "JsonArrayNotIn" }
                                                },
                                                ["Value"] = new JSchema{
                                                    Type= JSchemaType.Object | JSchemaType.Array | JSchemaType.String | JSchemaType.Boolean | JSchemaType.Number | JSchemaType.Integer | JSchemaType.Null, Default=1
                                                }
                                            }
                                        },
                                        new JSchema{
                                            Type = JSchemaType.Object,
                                            Properties = {
                                                ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } },
                                                ["Conditions"] = new JSchema { Type = JSchemaType.Array },
                                            }
                                        }
                                    }
                                }}
                            }
                        },
                    },
                    ["Default"] = new JSchema { Type = JSchemaType.Null | JSchemaType.Boolean, Default = false },
                    ["OrderBy"] = new JSchema {
                        Type = JSchemaType.Object | JSchemaType.Null,
                        Required = { "Name", "Desc"},
                        Properties = {
                            ["Name"] = new JSchema { Type= JSchemaType.String, Default="Id"},
                            ["Desc"] = new JSchema { Type= JSchemaType.Boolean, Default=true}
                        }
                    },
                }
            };
        }
        /// <summary>
        /// Left empty, so no result structure is advertised for this command.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }

    /// <summary>
    /// Runs "QueryFilter". Its input matches QueryFilterFirst except that Limit and Offset take the
    /// place of Default.
    /// </summary>
    [SalCommandName("BackProcessHandlers.QueryFilter")]
    public class BackProcessHandlerQueryFilterCommandHandler
        : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public BackProcessHandlerQueryFilterCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, BackProcessHandlerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// The paging fields are passed through with the rest of the command, and no defaults are
        /// applied here.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (!await ValidateCommand("QueryFilter", command, commandContext))
                {
                    return;
                }

                var service = _manager.GetService("BackProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'BackProcessHandler' не загружена в рантайме");
                var result = await service.ExecuteAsync("QueryFilter", command);

                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception ex)
            {
                var errorMessage = SalError.ToDto(ex, "Fatal");
                await _salClient.PublishResultAsync(errorMessage, commandContext);
            }
        }

        /// <summary>
        /// Limit and Offset are nullable integers with defaults of 10 and 0 and no minimum. The
        /// schema therefore accepts values such as {"Limit":-1} or {"Offset":null}, and their
        /// meaning is left to the service.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema {
                Type = JSchemaType.Object,
                Properties = {
                    ["Filter"] = new JSchema {
                        Type = JSchemaType.Object | JSchemaType.Null,
                        Properties = {
                            ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } },
                            ["Conditions"] = new JSchema {
                                Type = JSchemaType.Array,
                                Items = { new JSchema {
                                    // In a nested group, Conditions is typed only as an array, so
                                    // its items are not checked against the leaf or group shapes
                                    // at that depth.
                                    Type = JSchemaType.Object,
                                    AnyOf = {
                                        new JSchema{
                                            // The enum of Compare names is repeated in the
                                            // QueryFilterFirst schema, so a change to it must be
                                            // made in both places.
                                            Type = JSchemaType.Object,
                                            Properties = {
                                                ["Name"] = new JSchema { Type= JSchemaType.String, Default="Id"},
                                                ["Type"] = new JSchema { Type= JSchemaType.String, Default="long"},
                                                ["Compare"] = new JSchema {
                                                    Type= JSchemaType.String,
                                                    Default="Equal",
                                                    Enum = { "Equal", "NotEqual", "LessThan", "LessThanOrEqual", "GreaterThan", "GreaterThanOrEqual", "StartsWith", "Contains", "EndsWith", "NotStartsWith", "NotContains", "NotEndsWith", "Regex", "NotRegex", "RegexCase", "NotRegexCase", "In", "NotIn", "IsNull", "IsNotNull", "Between", "NotBetween", "JsonIn", "JsonNotIn", "JsonPath", "JsonArrayIn", "JsonArrayNotIn" }
                                                },
                                                ["Value"] = new JSchema{
                                                    Type= JSchemaType.Object | JSchemaType.Array | JSchemaType.String | JSchemaType.Boolean | JSchemaType.Number | JSchemaType.Integer | JSchemaType.Null, Default=1
                                                }
                                            }
                                        },
                                        new JSchema{
                                            Type = JSchemaType.Object,
                                            Properties = {
                                                ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } },
                                                ["Conditions"] = new JSchema { Type = JSchemaType.Array },
                                            }
                                        }
                                    }
                                }}
                            }
                        },
                    },
                    ["Limit"] = new JSchema { Type = JSchemaType.Integer | JSchemaType.Null, Default = 10 },
                    ["Offset"] = new JSchema { Type = JSchemaType.Integer | JSchemaType.Null, Default = 0 },
                    ["OrderBy"] = new JSchema {
                        Type = JSchemaType.Object | JSchemaType.Null,
                        Required = { "Name", "Desc"},
                        Properties = {
                            ["Name"] = new JSchema { Type= JSchemaType.String, Default="Id"},
                            ["Desc"] = new JSchema { Type= JSchemaType.Boolean, Default=true}
                        }
                    },
                }
            };
        }
        /// <summary>
        /// Empty schema, so no result contract is published.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }

    /// <summary>
    /// Runs "Get" for one record, using the shared flow.
    /// </summary>
    [SalCommandName("BackProcessHandlers.Get")]
    public class BackProcessHandlerGetCommandHandler
        : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public BackProcessHandlerGetCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, BackProcessHandlerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Nothing here checks that the record exists, so a missing record results in whatever the
        /// service returns or throws.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (!await ValidateCommand("Get", command, commandContext))
                {
                    return;
                }

                var service = _manager.GetService("BackProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'BackProcessHandler' не загружена в рантайме");
                var result = await service.ExecuteAsync("Get", command);

                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception ex)
            {
                var errorMessage = SalError.ToDto(ex, "Fatal");
                await _salClient.PublishResultAsync(errorMessage, commandContext);
            }
        }

        /// <summary>
        /// Id must be an integer if present, so {"Id":5} passes and {"Id":"5"} fails. Id is not
        /// required, so {} also passes this schema.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema {
                Type = JSchemaType.Object,
                Properties = {
                    ["Id"] = new JSchema { Type= JSchemaType.Integer }
                }
            };
        }
        /// <summary>
        /// No constraints on the returned value.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }

    /// <summary>
    /// Runs "DeleteList". Because it shares the flow, a delete failure is published as a Fatal
    /// error DTO, and no exception is raised to the bus.
    /// </summary>
    [SalCommandName("BackProcessHandlers.DeleteList")]
    public class BackProcessHandlerDeleteListCommandHandler
        : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public BackProcessHandlerDeleteListCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, BackProcessHandlerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Whether the deletion is partial or atomic is decided by the service, and this method
        /// only forwards and reports.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (!await ValidateCommand("DeleteList", command, commandContext))
                {
                    return;
                }

                var service = _manager.GetService("BackProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'BackProcessHandler' не загружена в рантайме");
                var result = await service.ExecuteAsync("DeleteList", command);

                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception ex)
            {
                var errorMessage = SalError.ToDto(ex, "Fatal");
                await _salClient.PublishResultAsync(errorMessage, commandContext);
            }
        }

        /// <summary>
        /// Same Ids shape as GetList: an optional array of integers. An empty array {"Ids":[]} is
        /// accepted by the schema.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema {
                Type = JSchemaType.Object,
                Properties = {
                    ["Ids"] = new JSchema {
                        Type = JSchemaType.Array,
                        Items = { new JSchema { Type = JSchemaType.Integer } }
                    }
                }
            };
        }
        /// <summary>
        /// Returns an unconstrained schema, like the other handlers.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }
}
