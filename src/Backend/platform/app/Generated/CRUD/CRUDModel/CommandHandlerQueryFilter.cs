/*
 * Handles "CRUDModels.QueryFilter" and describes its query language. Handle follows the same path
 * as the other CRUDModel handlers: base-class validation under "QueryFilter", execution by the
 * "CRUDModel" CRUD service, then publishing the result or an error DTO. GetCommandSchema builds
 * the command shape: an optional filter tree of And/Or groups and leaf conditions, plus Limit,
 * Offset and a single OrderBy key. A valid example is
 * {"Filter":{"Operator":"And","Conditions":[{"Name":"Id","Compare":"In","Value":[1,2]}]},"Limit":10,"Offset":0,"OrderBy":{"Name":"Id","Desc":true}}.
 */
namespace CRUD.CRUDModel
{
    using System;
    using System.Threading.Tasks;
    using Autofac;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Schema;
    using SAL.API;
    using SAL.CRUD.Core.Definitions;
    using SAL.CRUD.Core.Implementations.Validation;
    using SAL.CRUD.Core.Syntax.Common;
    using SAL.Infrastructure;

    [SalCommandNameAttribute("CRUDModels.QueryFilter")]
    public class CRUDModelQueryFilterCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        /// <summary>
        /// The client is both handed to the base constructor and kept in _salClient for the
        /// publishes in Handle.
        /// </summary>
        public CRUDModelQueryFilterCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, CRUDModelConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Only the command schema sets this handler apart; the handling path is the same as in the
        /// other CRUDModel handlers, with "QueryFilter" as the operation name.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("QueryFilter", command, commandContext))
                {
                    var service = _manager.GetService("CRUDModel")
                        ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'CRUDModel' не загружена в рантайме");
                    // The whole command, filter tree included, is passed to the service unchanged.
                    JObject result = await service.ExecuteAsync("QueryFilter", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the thrown "ModelNotLoaded" when the service is
                // missing, is published as an error DTO. If this publish throws, the exception
                // leaves Handle.
                await _salClient.PublishResultAsync(SalError.ToDto(ex), commandContext);
            }
        }

        public JSchema GetCommandSchema(string commandName)
        {
            // No top-level property is required, so {} passes, and Filter, Limit, Offset and
            // OrderBy may each be null. An Operator outside "And"/"Or", such as "Xor", fails. When
            // OrderBy is an object it must carry both Name and Desc: {"Name":"Id","Desc":false}
            // passes, but {"Name":"Id"} fails even though Desc declares a default. Default values
            // throughout are JSON Schema annotations, and validating a command does not fill them
            // in.
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    { "Filter", new JSchema()
                        {
                            Type = JSchemaType.Object | JSchemaType.Null,
                            Properties = {
                                { "Operator", new JSchema()
                                    {
                                        Type = JSchemaType.String,
                                        Enum = { "And", "Or" },
                                        Default = "And"
                                    }
                                },
                                { "Conditions", new JSchema()
                                    {
                                        Type = JSchemaType.Array,
                                        Items = {
                                            new JSchema()
                                            {
                                                // Each element of Conditions must be an object
                                                // matching at least one of two branches: a leaf
                                                // condition or a nested group. Neither branch lists
                                                // required properties, so an object is tested only
                                                // on the properties it carries.
                                                // {"Name":"Age","Compare":"GreaterThan","Value":30}
                                                // fits the leaf, and
                                                // {"Operator":"Or","Conditions":[]} fits the group.
                                                // The group branch types its own Conditions only as
                                                // an array with no item schema, so conditions nested
                                                // one level down are not checked against either
                                                // branch.
                                                Type = JSchemaType.Object,
                                                AnyOf = {
                                                    new JSchema()
                                                    {
                                                        // In a leaf condition, Name and Type are strings
                                                        // defaulting to "Id" and "long", and Compare must be
                                                        // one of the listed operators, defaulting to
                                                        // "Equal". Value may be any JSON type, so arrays,
                                                        // objects, scalars and null all pass; the schema
                                                        // does not tie Value's shape to the chosen Compare.
                                                        Type = JSchemaType.Object,
                                                        Properties = {
                                                            { "Name", new JSchema()
                                                                {
                                                                    Type = JSchemaType.String,
                                                                    Default = "Id"
                                                                }
                                                            },
                                                            { "Type", new JSchema()
                                                                {
                                                                    Type = JSchemaType.String,
                                                                     Default = "long"
                                                                }
                                                            },
                                                            { "Compare", new JSchema()
                                                                {
                                                                    Type = JSchemaType.String,
                                                                    Enum = { "Equal","NotEqual","LessThan","LessThanOrEqual","GreaterThan","GreaterThanOrEqual","StartsWith","Contains","EndsWith","NotStartsWith","NotContains","NotEndsWith","Regex","NotRegex","RegexCase","NotRegexCase","In","NotIn","IsNull","IsNotNull","Between","NotBetween","JsonIn","JsonNotIn","JsonPath","JsonArrayIn", "JsonArrayNotIn" },
                                                                    Default = "Equal"
                                                                }
                                                            },
                                                            { "Value", new JSchema()
                                                                {
                                                                    Type = JSchemaType.String | JSchemaType.Number | JSchemaType.Integer | JSchemaType.Boolean | JSchemaType.Object | JSchemaType.Array | JSchemaType.Null,
                                                                    Default = 1
                                                                }
                                                            }
                                                        }
                                                    },
                                                    new JSchema()
                                                    {
                                                        Type = JSchemaType.Object,
                                                        Properties = {
                                                            { "Operator", new JSchema()
                                                                {
                                                                    Type = JSchemaType.String,
                                                                    Enum = { "And", "Or" },
                                                                    Default = "And"
                                                                }
                                                            },
                                                            { "Conditions", new JSchema()
                                                                {
                                                                    Type = JSchemaType.Array
                                                                }
                                                            },
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                },
                            }
                        }
                    },
                    { "Limit", new JSchema()
                        {
                            Type = JSchemaType.Integer | JSchemaType.Null,
                            Default = 10
                        }
                    },
                    { "Offset", new JSchema()
                        {
                            Type = JSchemaType.Integer | JSchemaType.Null,
                            Default = 0
                        }
                    },
                    { "OrderBy", new JSchema()
                        {
                            Type = JSchemaType.Object | JSchemaType.Null,
                            Required = { "Name", "Desc" },
                            Properties = {
                                { "Name", new JSchema()
                                    {
                                        Type = JSchemaType.String,
                                         Default = "Id"
                                    }
                                },
                                { "Desc", new JSchema()
                                    {
                                        Type = JSchemaType.Boolean,
                                        Default = true
                                    }
                                },
                                }
                            }
                        },
        }
            };
        }

        /// <summary>
        /// Unlike the command side, the result is not described: the empty schema accepts any JSON.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }
}
