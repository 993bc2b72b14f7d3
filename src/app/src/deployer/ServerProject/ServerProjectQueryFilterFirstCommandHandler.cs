/*
 * Handles ServerProjects.QueryFilterFirst. A command that passes validation under the
 * "QueryFilterFirst" operation is handed to the "ServerProject" model service, and the service's
 * return value is published as Success; any exception is published as a Fatal error. The command
 * schema repeats the And/Or filter tree and the OrderBy object used by QueryFilter. In place of
 * Limit and Offset it has an optional boolean Default flag. The result schema is empty.
 */
using SAL.Infrastructure;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.CRUD.Core.Implementations.Validation;

namespace CRUD.ServerProject
{
    /// <summary>
    /// SAL-команда ServerProjects.QueryFilterFirst для CRUD-модели ServerProject
    /// </summary>
    [SalCommandName("ServerProjects.QueryFilterFirst")]
    public class ServerProjectQueryFilterFirstCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        /// <summary>
        /// Used to resolve the "ServerProject" model service by name each time a command arrives.
        /// </summary>
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        /// <summary>
        /// Shares the SAL client with the base class, which also receives
        /// ServerProjectConfig.Value.
        /// </summary>
        public ServerProjectQueryFilterFirstCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, ServerProjectConfig.Value) 
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Each call runs validation, service lookup, execution and publishing in that order, all
        /// inside one try block.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // Validation must pass before anything else happens; on failure the method returns
                // without a model call and without publishing anything itself.
                if (!await ValidateCommand("QueryFilterFirst", command, commandContext)) return;
                // A null service becomes a ModelNotLoaded exception, so a missing model is
                // reported through the same Fatal path as other errors.
                var modelService = _manager.GetService("ServerProject") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
                // The command is passed as received, so Filter, Default and OrderBy reach the
                // service exactly as the caller sent them.
                var result = await modelService.ExecuteAsync("QueryFilterFirst", command);
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception ex)
            {
                // Any exception from the try block, including one raised while publishing Success,
                // is converted to a Fatal error DTO and published. An exception from this publish
                // leaves Handle.
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal", null), commandContext);
            }
        }

        /// <summary>
        /// Returns a fresh schema on each call and ignores commandName. Default accepts a boolean
        /// or null with a declared default of false. OrderBy may be null, but an OrderBy object
        /// must carry both Name (string, default "Id") and Desc (boolean, default true): {"Name":
        /// "Id", "Desc": false} passes and {"Desc": false} fails.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            // Filter may be null or omitted, as may every top-level property. When present, its
            // Operator must be exactly "And" or "Or" (declared default "And"), and its Conditions
            // must be an array of condition objects.
            return new JSchema
            {
                
                Type = JSchemaType.Object,
                Properties =
                {
                    ["Filter"] = new JSchema
                    {
                        Type = JSchemaType.Object | JSchemaType.Null,
                        Properties =
                        {
                            ["Operator"] = new JSchema
                            {
                                Type = JSchemaType.String,
                                Default = "And",
                                Enum = { "And","Or" }
                            },
                            ["Conditions"] = new JSchema
                            {
                                Type = JSchemaType.Array,
                                Items =
                                {
                                    new JSchema
                                    {
                                        // A condition object passes when it satisfies either AnyOf
                                        // branch. Because neither branch requires any property,
                                        // only an object that breaks both fails, for instance
                                        // {"Compare": "equal", "Operator": "Xor"}. The
                                        // nested-group branch checks only that its Conditions is
                                        // an array, so deeper items are not checked against these
                                        // schemas.
                                        Type = JSchemaType.Object,
                                        AnyOf =
                                        {
                                            new JSchema
                                            {
                                                // Leaf comparison: Name and Type are any strings
                                                // (declared defaults "Id" and "long"). Compare must
                                                // match one listed name exactly. Value may hold any
                                                // JSON type (declared default 1). Thus {"Name":
                                                // "Id", "Compare": "In", "Value": [3, 9]} fits this
                                                // branch, while a Compare of "Like" does not.
                                                Type = JSchemaType.Object,

                                                Properties =
                                                {
                                                    ["Name"] = new JSchema
                                                    {
                                                        Type = JSchemaType.String,
                                                        Default = "Id"
                                                    },
                                                    ["Type"] = new JSchema
                                                    {
                                                        Type = JSchemaType.String,
                                                        Default = "long"
                                                    },
                                                    ["Compare"] = new JSchema
                                                    {
                                                        Type = JSchemaType.String,
                                                        Default = "Equal",
                                                        Enum = { "Equal","NotEqual","LessThan","LessThanOrEqual","GreaterThan","GreaterThanOrEqual","StartsWith","Contains","EndsWith","NotStartsWith","NotContains","NotEndsWith","Regex","NotRegex","RegexCase","NotRegexCase","In","NotIn","IsNull","IsNotNull","Between","NotBetween","JsonIn","JsonNotIn","JsonPath","JsonArrayIn","JsonArrayNotIn" }
                                                    },
                                                    ["Value"] = new JSchema
                                                    {
                                                        Type = JSchemaType.String | JSchemaType.Number | JSchemaType.Integer | JSchemaType.Boolean | JSchemaType.Object | JSchemaType.Array | JSchemaType.Null,
                                                        Default = 1
                                                    },
                                                }
                                            },
                                            new JSchema
                                            {
                                                Type = JSchemaType.Object,
                                                Properties =
                                                {
                                                    ["Operator"] = new JSchema
                                                    {
                                                        Type = JSchemaType.String,
                                                        Default = "And",
                                                        Enum = { "And","Or" }
                                                    },
                                                    ["Conditions"] = new JSchema
                                                    {
                                                        Type = JSchemaType.Array,
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    },
                    ["Default"] = new JSchema { Type = JSchemaType.Boolean | JSchemaType.Null, Default = false },
                    ["OrderBy"] = new JSchema
                    {
                        Type = JSchemaType.Object | JSchemaType.Null,
                        Required = { "Name", "Desc" },
                        Properties =
                        {
                            ["Name"] = new JSchema
                            {
                                Type = JSchemaType.String,
                                Default = "Id"
                            },
                            ["Desc"] = new JSchema
                            {
                                Type = JSchemaType.Boolean,
                                Default = true
                            },
                        }
                    },
                }
                
            };
        }

        public JSchema GetResultSchema(string commandName)
        {
            // This empty schema sets no constraints, so any result value conforms.
            return new JSchema
            {
                
            };
        }
    }
}
