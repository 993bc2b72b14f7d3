/*
 * Handles ServerOperations.QueryFilterSingle in the same order as the other ServerOperation
 * handlers: validate, look up the ServerOperation service, execute, then publish either the result
 * as Success or any exception as a Fatal error DTO. GetCommandSchema describes the expected
 * command shape, which is an optional Filter tree plus a Default flag.
 */
namespace CRUD.ServerOperation
{  
    using System;
    using System.Threading.Tasks;
    using SAL.Infrastructure;  
    using SAL.CRUD.Core.Definitions;
    using SAL.CRUD.Core.Implementations.Validation;
    using SAL.API;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Schema;

    [SalCommandName("ServerOperations.QueryFilterSingle")]
    public class ServerOperationQueryFilterSingleCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public ServerOperationQueryFilterSingleCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, ServerOperationConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                var validationResult = await ValidateCommand("QueryFilterSingle", command, commandContext);
                if (validationResult)
                {
                    var service = _manager.GetService("ServerOperation") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель \u0027ServerOperation\u0027 не загружена в рантайме");
                    var results = await service.ExecuteAsync("QueryFilterSingle", command);
                    await _salClient.PublishResultAsync(results, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                // Errors are published on the same command context, so the caller receives a reply
                // on failure as well.
                await _salClient.PublishResultAsync(SalError.ToDto(ex, stage: "Fatal"), commandContext);
            }
        }

        public JSchema GetCommandSchema(string commandName)
        {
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
                            ["Operator"] = new JSchema { Type = JSchemaType.String, Default = new JValue("And"), Enum = { new JValue("And"), new JValue("Or") } },
                            ["Conditions"] = new JSchema
                            {
                                Type = JSchemaType.Array,
                                Items =
                                {
                                    new JSchema { Type = JSchemaType.Object, AnyOf = { new JSchema { Type = JSchemaType.Object, Properties = { ["Name"] = new JSchema { Type = JSchemaType.String, Default = new JValue("Id") }, ["Type"] = new JSchema { Type = JSchemaType.String, Default = new JValue("long") }, ["Compare"] = new JSchema { Type = JSchemaType.String, Default = new JValue("Equal"), Enum = { new JValue("Equal"), new JValue("NotEqual"), new JValue("LessThan"), new JValue("LessThanOrEqual"), new JValue("GreaterThan"), new JValue("GreaterThanOrEqual"), new JValue("StartsWith"), new JValue("Contains"), new JValue("EndsWith"), new JValue("NotStartsWith"), new JValue("NotContains"), new JValue("NotEndsWith"), new JValue("Regex"), new JValue("NotRegex"), new JValue("RegexCase"), new JValue("NotRegexCase"), new JValue("In"), new JValue("NotIn"), new JValue("IsNull"), new JValue("IsNotNull"), new JValue("Between"), new JValue("NotBetween"), new JValue("JsonIn"), new JValue("JsonNotIn"), new JValue("JsonPath"), new JValue("JsonArrayIn"), new JValue("JsonArrayNotIn") } }, ["Value"] = new JSchema { Type = JSchemaType.Object | JSchemaType.Array | JSchemaType.String | JSchemaType.Integer | JSchemaType.Number | JSchemaType.Boolean | JSchemaType.Null, Default = new JValue(1) } } }, new JSchema { Type = JSchemaType.Object, Properties = { ["Operator"] = new JSchema { Type = JSchemaType.String, Default = new JValue("And"), Enum = { new JValue("And"), new JValue("Or") } }, ["Conditions"] = new JSchema { Type = JSchemaType.Array } } } } }
                                }
                            }
                        }
                    },
                    ["Default"] = new JSchema { Type = JSchemaType.Boolean | JSchemaType.Null, Default = new JValue(false) }
                }
            };
        }

        public JSchema GetResultSchema(string commandName)
        {
            // An empty schema places no limit on the published result.
            return new JSchema();
        }
    }
}
