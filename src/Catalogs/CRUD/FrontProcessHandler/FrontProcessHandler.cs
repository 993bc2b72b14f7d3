/*
 * Exposes four bus commands on the FrontProcessHandler CRUD model (QueryFilterSingle, Update,
 * UpdateList and Config), each as its own handler class registered under a SalCommandName, and all
 * four share one shape. Handle first runs the inherited ValidateCommand for the command name. It
 * then looks up the CRUD service "FrontProcessHandler" in the ICRUDServiceManager, runs
 * ExecuteAsync with the same command name and the raw JObject, and publishes the outcome through
 * ISalClient. Any exception along that path, including a missing service, is published as a
 * "Fatal" result instead of escaping. GetCommandSchema describes the accepted input as a JSchema,
 * and GetResultSchema leaves the result unconstrained.
 */
#pragma warning disable CS1591
#pragma warning disable CS8618
#pragma warning disable CS0067
using Autofac;
using SAL.Infrastructure;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using SAL.CRUD.Core;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations;
using SAL.API;
using SAL.API.Error;
using SAL.API.Schema;
using SAL.API.Schema.Enum;
using SAL.API.Schema.Enum.Error;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema.Generation;
using SAL.Infrastructure.Settings;
using SAL.CRUD.Core.Settings;
using SAL.CRUD.Core.Syntax.Common;
using SAL.CRUD.Core.Implementations.Validation;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using EFCore.NamingConventions;
using Newtonsoft.Json.Schema;

namespace CRUD.FrontProcessHandler
{
    //Команда QueryFilterSingle модели FrontProcessHandler
    [SalCommandName("FrontProcessHandlers.QueryFilterSingle")]
    public class FrontProcessHandlerQueryFilterSingleCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        /// <summary>
        /// The service is looked up again on each Handle call through this manager rather than
        /// being stored in the handler.
        /// </summary>
        readonly ICRUDServiceManager _manager;
        /// <summary>
        /// Used here to publish results; the base class receives the same instance through the
        /// constructor.
        /// </summary>
        readonly ISalClient _salClient;

        /// <summary>
        /// Both dependencies come from the caller, and the base class also gets
        /// FrontProcessHandlerConfig.Value, which is shared by all four handlers in this namespace.
        /// </summary>
        public FrontProcessHandlerQueryFilterSingleCommandHandler(
            ICRUDServiceManager manager,
            ISalClient salClient) : base(salClient, FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Validation, service lookup, execution and publishing all run inside one try. A failure
        /// at any step, even while publishing the success result, ends in a single Fatal publish.
        /// The executingContext argument is not used.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // A false result stops the handler without publishing anything from here and
                // without touching the service; the name passed is the same one later given to
                // ExecuteAsync.
                if (!await ValidateCommand("QueryFilterSingle", command, commandContext))
                    return;

                // If the manager has no service named "FrontProcessHandler", the throw expression
                // raises a ModelNotLoaded SalError before ExecuteAsync is reached. Because it is
                // raised inside the try, the catch below turns it into a Fatal result.
                var result = await (_manager.GetService("FrontProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме"))
                    .ExecuteAsync("QueryFilterSingle", command);
                
                // The service result is forwarded unchanged with the "Success" status, together
                // with the incoming commandContext.
                await _salClient.PublishResultAsync(result, "Success", commandContext);
                return;
            }
            catch (Exception ex)
            {
                // The exception is converted with ToDto("Fatal") and published through a
                // PublishResultAsync overload that takes no separate status string.
                await _salClient.PublishResultAsync(ex.ToDto("Fatal"), commandContext);
                return;
            }
        }

        /// <summary>
        /// The commandName argument is ignored, so the same schema is returned whatever name is
        /// asked for. No property is marked required, so an empty object also fits this schema.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            // Filter may be null or an object with an Operator and a list of Conditions, and
            // Default is a nullable boolean. Values under Default in these sub-schemas are JSON
            // Schema annotations, and validating against the schema does not insert them.
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    { "Filter", new JSchema
                    {
                        Type = JSchemaType.Object | JSchemaType.Null,
                        Properties =
                        {
                            { "Operator", new JSchema
                            {
                                Type = JSchemaType.String,
                                Default = "And",
                                Enum =
                                {
                                    "And",
                                    "Or"
                                }
                            }},
                            { "Conditions", new JSchema
                            {
                                Type = JSchemaType.Array,
                                Items =
                                {
                                    new JSchema
                                    {
                                        // Each element of Conditions must match at least one of
                                        // two shapes: a leaf comparison, or a nested group with
                                        // its own Operator and Conditions. This allows trees such
                                        // as A And (B Or C).
                                        Type = JSchemaType.Object,
                                        AnyOf =
                                        {
                                            new JSchema
                                            {
                                                // A leaf names a field (Name, default "Id") and its
                                                // type (Type, default "long"), picks a Compare
                                                // operator from the fixed list, and gives a Value of
                                                // any JSON type from a scalar to an array or object.
                                                // The nested group's Conditions is only typed as an
                                                // array, so items below the first level are not
                                                // checked by this schema. Neither branch requires
                                                // any property, so an object missing all of them
                                                // still matches.
                                                Type = JSchemaType.Object,
                                                Properties =
                                                {
                                                    { "Name", new JSchema
                                                    {
                                                        Type = JSchemaType.String,
                                                        Default = "Id"
                                                    }},
                                                    { "Type", new JSchema
                                                    {
                                                        Type = JSchemaType.String,
                                                        Default = "long"
                                                    }},
                                                    { "Compare", new JSchema
                                                    {
                                                        Type = JSchemaType.String,
                                                        Default = "Equal",
                                                        Enum =
                                                        {
                                                            "Equal",
                                                            "NotEqual",
                                                            "LessThan",
                                                            "LessThanOrEqual",
                                                            "GreaterThan",
                                                            "GreaterThanOrEqual",
                                                            "StartsWith",
                                                            "Contains",
                                                            "EndsWith",
                                                            "NotStartsWith",
                                                            "NotContains",
                                                            "NotEndsWith",
                                                            "Regex",
                                                            "NotRegex",
                                                            "RegexCase",
                                                            "NotRegexCase",
                                                            "In",
                                                            "NotIn",
                                                            "IsNull",
                                                            "IsNotNull",
                                                            "Between",
                                                            "NotBetween",
                                                            "JsonIn",
                                                            "JsonNotIn",
                                                            "JsonPath",
                                                            "JsonArrayIn",
                                                            "JsonArrayNotIn"
                                                        }
                                                    }},
                                                    { "Value", new JSchema
                                                    {
                                                        Type = JSchemaType.String | JSchemaType.Number | JSchemaType.Integer | JSchemaType.Boolean | JSchemaType.Object | JSchemaType.Array | JSchemaType.Null,
                                                        Default = 1
                                                    }}
                                                }
                                            },
                                            new JSchema
                                            {
                                                Type = JSchemaType.Object,
                                                Properties =
                                                {
                                                    { "Operator", new JSchema
                                                    {
                                                        Type = JSchemaType.String,
                                                        Default = "And",
                                                        Enum =
                                                        {
                                                            "And",
                                                            "Or"
                                                        }
                                                    }},
                                                    { "Conditions", new JSchema
                                                    {
                                                        Type = JSchemaType.Array
                                                    }}
                                                }
                                            }
                                        }
                                    }
                                }
                            }}
                        }
                    }},
                    { "Default", new JSchema
                    {
                        Type = JSchemaType.Boolean | JSchemaType.Null,
                        Default = false
                    }}
                }
            };
        }

        /// <summary>
        /// An empty JSchema places no constraint on the result, for any commandName.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }
    //Команда Update модели FrontProcessHandler
    [SalCommandName("FrontProcessHandlers.Update")]
    public class FrontProcessHandlerUpdateCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        /// <summary>
        /// Same role as in the QueryFilterSingle handler: the service is looked up by the fixed
        /// name "FrontProcessHandler" on each call.
        /// </summary>
        readonly ICRUDServiceManager _manager;
        readonly ISalClient _salClient;

        /// <summary>
        /// Same dependencies and base configuration as the other handlers in this namespace.
        /// </summary>
        public FrontProcessHandlerUpdateCommandHandler(
            ICRUDServiceManager manager,
            ISalClient salClient) : base(salClient, FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Follows the same sequence as the QueryFilterSingle handler (validate, look up, execute,
        /// publish), with "Update" as the command name at each step.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (!await ValidateCommand("Update", command, commandContext))
                    return;

                // A missing service raises ModelNotLoaded inside the try, and the catch publishes
                // it as Fatal.
                var result = await (_manager.GetService("FrontProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме"))
                    .ExecuteAsync("Update", command);
                
                await _salClient.PublishResultAsync(result, "Success", commandContext);
                return;
            }
            catch (Exception ex)
            {
                // Exceptions from validation, lookup, the update itself or the success publish all
                // end here.
                await _salClient.PublishResultAsync(ex.ToDto("Fatal"), commandContext);
                return;
            }
        }
        /// <summary>
        /// The input is an object whose Model property is described by SyntaxHelper.GetJSchema,
        /// called with the inherited _config and true. UpdateList uses the same call for each of
        /// its array items.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    { "Model", SyntaxHelper.GetJSchema(_config, true) }
                }
            };
        }

        /// <summary>
        /// Returns an unconstrained schema regardless of commandName.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }
    //Команда UpdateList модели FrontProcessHandler
    [SalCommandName("FrontProcessHandlers.UpdateList")]
    public class FrontProcessHandlerUpdateListCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        /// <summary>
        /// Looked up on each call under the same model name as the single Update handler uses.
        /// </summary>
        readonly ICRUDServiceManager _manager;
        readonly ISalClient _salClient;

        public FrontProcessHandlerUpdateListCommandHandler(
            ICRUDServiceManager manager,
            ISalClient salClient) : base(salClient, FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// The whole command object, including its Models array, goes to ExecuteAsync in one call;
        /// this handler does not loop over the models itself.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (!await ValidateCommand("UpdateList", command, commandContext))
                    return;

                // Whatever the service returns for the batch is published as one Success result.
                var result = await (_manager.GetService("FrontProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме"))
                    .ExecuteAsync("UpdateList", command);
                
                await _salClient.PublishResultAsync(result, "Success", commandContext);
                return;
            }
            catch (Exception ex)
            {
                // A failure anywhere on the batch path produces one Fatal result for the whole
                // command, not one per model.
                await _salClient.PublishResultAsync(ex.ToDto("Fatal"), commandContext);
                return;
            }
        }
        /// <summary>
        /// Models is an array whose single item schema applies to every element. Each element is
        /// checked against the same model schema as Update's Model property.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    { "Models", new JSchema
                    {
                        Type = JSchemaType.Array,
                        Items =
                        {
                            SyntaxHelper.GetJSchema(_config, true)
                        }
                    }}
                }
            };
        }

        /// <summary>
        /// No result shape is declared for UpdateList.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }
    //Команда Config модели FrontProcessHandler
    [SalCommandName("FrontProcessHandlers.Config")]
    public class FrontProcessHandlerConfigCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        /// <summary>
        /// Used only to reach the service that answers the Config command.
        /// </summary>
        readonly ICRUDServiceManager _manager;
        readonly ISalClient _salClient;

        public FrontProcessHandlerConfigCommandHandler(
            ICRUDServiceManager manager,
            ISalClient salClient) : base(salClient, FrontProcessHandlerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Same sequence as the other handlers, with "Config" as the command name for both
        /// validation and execution.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (!await ValidateCommand("Config", command, commandContext))
                    return;

                // The returned configuration comes from the CRUD service's answer, not directly
                // from FrontProcessHandlerConfig.Value.
                var result = await (_manager.GetService("FrontProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме"))
                    .ExecuteAsync("Config", command);
                
                await _salClient.PublishResultAsync(result, "Success", commandContext);
                return;
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(ex.ToDto("Fatal"), commandContext);
                return;
            }
        }
        /// <summary>
        /// The Config command takes an object with no declared properties. Additional properties
        /// are allowed by default, so any object is accepted.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object
            };
        }

        /// <summary>
        /// No result shape is declared for Config.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }
}
