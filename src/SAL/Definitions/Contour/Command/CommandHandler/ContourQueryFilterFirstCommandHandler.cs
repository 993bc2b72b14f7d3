/*
 * Handles a Contours.QueryFilterFirst command: validation as "QueryFilterFirst", execution on the
 * "Contour" CRUD service, then a "Success" publish of its result. Any exception on that path is
 * published as an error DTO to the same context. The command schema repeats QueryFilter's filter
 * tree and "OrderBy" object. It drops "Limit" and "Offset" and adds a nullable boolean "Default"
 * with a declared default of false.
 */
#pragma warning disable CS8600
#pragma warning disable CS8602
#pragma warning disable CS8603
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;
using System;
using System.Threading.Tasks;

namespace CRUD.Contour {
    [SalCommandName("Contours.QueryFilterFirst")]
    // ReSharper disable once UnusedType.Global
    public class ContourQueryFilterFirstCommandHandler : BaseModelValidation, ICommonCommandHandler2 {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public ContourQueryFilterFirstCommandHandler(ICRUDServiceManager manager, ISalClient salClient) :
            base(salClient, ContourConfig.Value) {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Validation and execution both use the literal "QueryFilterFirst". Changing one without
        /// the other splits the check from the run.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext) {
            try {
                if (await ValidateCommand("QueryFilterFirst", command, commandContext)) {
                    // The service is resolved per call, and a null result is turned into a
                    // ModelNotLoaded exception caught below.
                    var result = await (_manager.GetService("Contour") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Contour' не загружена в рантайме", null, null)).ExecuteAsync("QueryFilterFirst", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            } catch (Exception ex) {
                // Error publishing takes the exception through SalError.ToDto, so the reply
                // carries the error DTO rather than a result.
                await _salClient.PublishResultAsync(SalError.ToDto(ex), commandContext);
            }
        }

        /// <summary>
        /// The command name is ignored and no top-level property is required. "Default" accepts
        /// true, false or null. "OrderBy" may be null, but as an object it needs both "Name" and
        /// "Desc": {"Desc":false} fails for lacking "Name".
        /// </summary>
        public JSchema GetCommandSchema(string commandName) {
            // "Filter" is an object or null. "Operator" must be exactly "And" or "Or", with a
            // declared default of "And", and "Conditions" must be an array whose items are checked
            // against the shapes below.
            return new JSchema() {
                Type = JSchemaType.Object,
                Properties = {
                    ["Filter"] = new JSchema {
                        Type = JSchemaType.Object | JSchemaType.Null,
                        Properties = {
                            ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } },
                            ["Conditions"] = new JSchema {
                                Type = JSchemaType.Array,
                                Items = {
                                    new JSchema {
                                        // Each condition object must fit at least one AnyOf shape,
                                        // leaf or group. With no required properties in either, an
                                        // empty object {} fits both.
                                        Type = JSchemaType.Object,
                                        AnyOf = {
                                            new JSchema {
                                                // Leaf comparison: "Name" and "Type" are
                                                // unrestricted strings, "Compare" is limited to the
                                                // listed operators, and "Value" may hold any JSON
                                                // type. The group shape checks only that its own
                                                // "Conditions" is an array, so conditions nested
                                                // inside a group are not checked against these
                                                // shapes.
                                                Type = JSchemaType.Object,
                                                Properties = {
                                                    ["Name"] = new JSchema { Type = JSchemaType.String, Default = "Id" },
                                                    ["Type"] = new JSchema { Type = JSchemaType.String, Default = "long" },
                                                    ["Compare"] = new JSchema {
                                                        Type = JSchemaType.String,
                                                        Default = "Equal",
                                                        Enum = {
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
                                                    },
                                                    ["Value"] = new JSchema { Type = JSchemaType.String | JSchemaType.Number | JSchemaType.Integer | JSchemaType.Boolean | JSchemaType.Object | JSchemaType.Array | JSchemaType.Null, Default = 1 }
                                                }
                                            },
                                            new JSchema {
                                                Type = JSchemaType.Object,
                                                Properties = {
                                                    ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } },
                                                    ["Conditions"] = new JSchema { Type = JSchemaType.Array }
                                                }
                                            }
                                        }
                                    }
                                }
                            },
                }
                    },
                    ["Default"] = new JSchema { Type = JSchemaType.Boolean | JSchemaType.Null, Default = false },
                    ["OrderBy"] = new JSchema {
                        Type = JSchemaType.Object | JSchemaType.Null,
                        Required = { "Name", "Desc" },
                        Properties = {
                            ["Name"] = new JSchema { Type = JSchemaType.String, Default = "Id" },
                            ["Desc"] = new JSchema { Type = JSchemaType.Boolean, Default = true }
                        }
                    },
                }
            };
        }

        /// <summary>
        /// An empty schema matches any result, including null.
        /// </summary>
        public JSchema GetResultSchema(string commandName) {
            return new JSchema();
        }

    }
}
