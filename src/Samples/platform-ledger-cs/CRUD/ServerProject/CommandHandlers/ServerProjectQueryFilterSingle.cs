/*
 * Handles the ServerProjects.QueryFilterSingle command. Handle validates the command against
 * ServerProjectConfig.Value and looks up the runtime "ServerProject" CRUD service. It then runs
 * "QueryFilterSingle" with the whole command object and publishes the outcome as Success. Any
 * exception from those steps becomes a published Fatal error result. GetCommandSchema describes
 * the accepted command: an optional Filter tree of conditions and groups, plus an optional Default
 * flag. GetResultSchema leaves the result unconstrained.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;

namespace CRUD.ServerProject
{
    /// <summary>
    /// The attribute binds this handler to the command name "ServerProjects.QueryFilterSingle".
    /// </summary>
    [SalCommandName("ServerProjects.QueryFilterSingle")]
    public class ServerProjectQueryFilterSingleCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public ServerProjectQueryFilterSingleCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, ServerProjectConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // The operation name passed here must match the one given to ExecuteAsync below.
                if (!await ValidateCommand("QueryFilterSingle", command, commandContext))
                    return;
                // A missing service is turned into a ModelNotLoaded exception, so it reaches the
                // catch block and is reported as Fatal.
                var service = await _manager.GetService("ServerProject") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
                var result = await service.ExecuteAsync("QueryFilterSingle", command);
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception ex)
            {
                // Every failure, including one thrown by the Success publish itself, is reported
                // through the same Fatal DTO path.
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Schema with two top-level properties, Filter and Default, each of which may be null.
        /// Filter holds Operator, either "And" or "Or" with "And" as the default, and Conditions,
        /// an array. Default is a boolean whose default is false.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            // The property names come from nameof on CommandSyntax, FilterConfig and
            // ConditionConfig. Renaming those members therefore changes the JSON names this schema
            // advertises.
            return new JSchema()
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    { nameof(CommandSyntax.Filter),  new JSchema
                        {
                            Type = JSchemaType.Object | JSchemaType.Null,
                            Properties =
                            {
                                { nameof(FilterConfig.Operator), new JSchema { Type = JSchemaType.String, Default = FilterOperator.And.ToString(), Enum = { JToken.FromObject(FilterOperator.And.ToString()), JToken.FromObject(FilterOperator.Or.ToString()) } } },
                                { nameof(FilterConfig.Conditions), new JSchema
                                    {
                                        Type = JSchemaType.Array,
                                        Items = {new JSchema
                                        {
                                            // Each Conditions item must match at least one of two
                                            // shapes under AnyOf. The first is a single condition.
                                            // The second is a nested group with its own Operator
                                            // and Conditions, which is how And/Or groups nest. The
                                            // nested Conditions is only typed as an array, so the
                                            // schema checks items at the first level only.
                                            Type = JSchemaType.Object,
                                            AnyOf =
                                            {
                                                new JSchema
                                                {
                                                    // A single condition has four parts. Name defaults
                                                    // to "Id" and Type to "long". Compare is one of 27
                                                    // comparison names and defaults to "Equal". Value
                                                    // may be any JSON type and defaults to 1. Taken
                                                    // together, these defaults describe the condition Id
                                                    // = 1.
                                                    Type = JSchemaType.Object,
                                                    Properties =
                                                    {
                                                        { nameof(ConditionConfig.Name), new JSchema { Type = JSchemaType.String, Default = "Id" } },
                                                        { nameof(ConditionConfig.Type), new JSchema { Type = JSchemaType.String, Default = "long" } },
                                                        { nameof(ConditionConfig.Compare), new JSchema { Type = JSchemaType.String, Default = FilterComparison.Equal.ToString(),
                                                            Enum =
                                                            {
                                                                FilterComparison.Equal.ToString(),
                                                                FilterComparison.NotEqual.ToString(),
                                                                FilterComparison.LessThan.ToString(),
                                                                FilterComparison.LessThanOrEqual.ToString(),
                                                                FilterComparison.GreaterThan.ToString(),
                                                                FilterComparison.GreaterThanOrEqual.ToString(),
                                                                FilterComparison.StartsWith.ToString(),
                                                                FilterComparison.Contains.ToString(),
                                                                FilterComparison.EndsWith.ToString(),
                                                                FilterComparison.NotStartsWith.ToString(),
                                                                FilterComparison.NotContains.ToString(),
                                                                FilterComparison.NotEndsWith.ToString(),
                                                                FilterComparison.Regex.ToString(),
                                                                FilterComparison.NotRegex.ToString(),
                                                                FilterComparison.RegexCase.ToString(),
                                                                FilterComparison.NotRegexCase.ToString(),
                                                                FilterComparison.In.ToString(),
                                                                FilterComparison.NotIn.ToString(),
                                                                FilterComparison.IsNull.ToString(),
                                                                FilterComparison.IsNotNull.ToString(),
                                                                FilterComparison.Between.ToString(),
                                                                FilterComparison.NotBetween.ToString(),
                                                                FilterComparison.JsonIn.ToString(),
                                                                FilterComparison.JsonNotIn.ToString(),
                                                                FilterComparison.JsonPath.ToString(),
                                                                FilterComparison.JsonArrayIn.ToString(),
                                                                FilterComparison.JsonArrayNotIn.ToString()
                                                            }}},
                                                        { nameof(ConditionConfig.Value), new JSchema { Type = JSchemaType.String|JSchemaType.Integer|JSchemaType.Number|JSchemaType.Boolean|JSchemaType.Array|JSchemaType.Object|JSchemaType.Null, Default = 1} },
                                                    }
                                                },
                                                new JSchema
                                                {
                                                    Type = JSchemaType.Object,
                                                    Properties =
                                                    {
                                                        { nameof(FilterConfig.Operator), new JSchema { Type = JSchemaType.String, Default = FilterOperator.And.ToString(), Enum = { JToken.FromObject(FilterOperator.And.ToString()), JToken.FromObject(FilterOperator.Or.ToString()) } } },
                                                        { nameof(FilterConfig.Conditions), new JSchema { Type = JSchemaType.Array} },
                                                    }
                                                }
                                            }
                                        }}
                                    }},
                            }
                        }},
                    { nameof(CommandSyntax.Default),  new JSchema { Type = JSchemaType.Boolean | JSchemaType.Null, Default = false } }
                }
            };
        }

        /// <summary>
        /// An empty schema, so the published result is not described or restricted.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema() { 
                
            };
        }
    }
}
