/*
 * Handles the "Layers.QueryFilterSingle" command. Handle first validates the incoming JSON against
 * the Layer model configuration given to the base class, then looks up the runtime CRUD service
 * named "Layer", runs its "QueryFilterSingle" operation and publishes the result through the SAL
 * client with status "Success". Any exception raised in that sequence, including the one for a
 * missing service, is turned into a "Fatal" error DTO and published instead. GetCommandSchema
 * describes the accepted command: an optional Filter tree of conditions joined by And/Or, plus a
 * Default flag. GetResultSchema returns an empty schema.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using SAL.API;
using SAL;
using SAL.CRUD.Core;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using ELTATIX.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json.Linq;
using SAL.CRUD.Core.Syntax.QueryFilter.Parsing;
using CRUD.Layer;
namespace CRUD.Layer
{
    /// <summary>
    /// Обработчик команды: получение одной записи по фильтру
    /// </summary>
    [SAL.Infrastructure.SalCommandName("Layers.QueryFilterSingle")]
    public class LayerQueryFilterSingleCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        /// <summary>
        /// Resolves the CRUD service by model name on every Handle call; the service is not cached
        /// in the handler.
        /// </summary>
        private readonly ICRUDServiceManager _manager;
        /// <summary>
        /// Publishes both the success result and the error DTO from the catch block.
        /// </summary>
        private readonly ISalClient _salClient;
        /// <summary>
        /// Конструктор обработчика команды
        /// </summary>
        /// <param name="manager">Менеджер сервисов</param>
        /// <param name="salClient">SAL-клиент (может использоваться для публикации событий/ответов)</param>
        public LayerQueryFilterSingleCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, LayerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }
        /// <summary>
        /// Обработка команды: получение одной записи по фильтру
        /// </summary>
        /// <param name="command">Входная команда</param>
        /// <param name="commandContext">Контекст команды</param>
        /// <param name="executingContext">Контекст выполнения</param>
        /// <returns>Задача выполнения</returns>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // The same operation name is passed to crudService.ExecuteAsync below, so
                // validation and execution refer to one operation and the two strings must stay in
                // step.
                var validate = await ValidateCommand("QueryFilterSingle", command, commandContext);
                if (!validate)
                {
                    // When validation fails, the handler stops here: no service call, and nothing
                    // is published from this method.
                    return;
                }
                // A null service becomes a coded "ModelNotLoaded" exception, which the catch block
                // below publishes as a Fatal error rather than letting it escape Handle.
                var crudService = _manager.GetService("Layer") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме");
                // The whole command object is forwarded unchanged, including Filter and Default,
                // and the service interprets them.
                var result = await crudService.ExecuteAsync("QueryFilterSingle", command);
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception e)
            {
                // Every exception is mapped with the same "Fatal" tag, whether it came from the
                // service lookup, the service call or the publish of the success result.
                var err = SalError.ToDto(e, "Fatal");
                await _salClient.PublishResultAsync(err, commandContext);
            }
        }
        /// <summary>
        /// Получить JSON-схему команды получения одной записи по фильтру
        /// </summary>
        /// <param name="commandName">Имя SAL-команды для построения схемы</param>
        /// <returns>JSON-схема команды</returns>
        public JSchema GetCommandSchema(string commandName)
        {
            var schema = new JSchema();
            schema.Type = JSchemaType.Object;
            // Filter accepts an object or null. Operator defaults to "And", and each element of
            // Conditions is either a leaf comparison or a nested group.
            schema.Properties["Filter"] = new JSchema
            {
                Type = JSchemaType.Object | JSchemaType.Null,
                Properties =
                {
                    ["Operator"] = new JSchema { Type = JSchemaType.String, Enum = { "And", "Or" }, Default = "And" },
                    ["Conditions"] = new JSchema
                    {
                        Type = JSchemaType.Array,
                        Items =
                        {
                                new JSchema
                                {
                                    // Each condition must match at least one AnyOf branch: a leaf
                                    // with Name/Type/Compare/Value, or a group with
                                    // Operator/Conditions. A nested group's Conditions is only
                                    // declared as an array, so its items are not constrained by
                                    // this schema.
                                    Type = JSchemaType.Object,
                                    AnyOf =
                                    {
                                        new JSchema{
                                            // The leaf defaults combine into Id (long) Equal 1.
                                            // Value accepts every JSON type because Compare mixes
                                            // scalar comparisons with list-style ones such as In
                                            // and Between and value-free ones such as IsNull.
                                            Type = JSchemaType.Object,
                                            Properties =
                                            {
                                                ["Name"]= new JSchema{ Type = JSchemaType.String, Default="Id" },
                                                ["Type"]= new JSchema{ Type = JSchemaType.String, Default="long" },
                                                ["Compare"]= new JSchema{ Type = JSchemaType.String, Enum={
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
                                                    "JsonArrayNotIn",
                                                }, Default = "Equal" },
                                                ["Value"]= new JSchema{ Type = ( JSchemaType.Integer | JSchemaType.Number | JSchemaType.String | JSchemaType.Boolean | JSchemaType.Array | JSchemaType.Object | JSchemaType.Null) , Default = 1 },
                                            }
                                        },
                                        new JSchema{
                                            Type = JSchemaType.Object,
                                            Properties =
                                            {
                                                ["Operator"] = new JSchema { Type = JSchemaType.String, Enum = { "And", "Or" }, Default = "And" },
                                                ["Conditions"] = new JSchema
                                                {
                                                    Type = JSchemaType.Array,
                                                },
                                            }
                                        }
                                    }
                                }
                        }
                    }
                }
            };

            // Default accepts a boolean or null and falls back to false. It is declared alongside
            // Filter at the top level of the command.
            schema.Properties["Default"] = new JSchema { Type = JSchemaType.Boolean | JSchemaType.Null, Default = false };
            return schema;
        }
        /// <summary>
        /// Получить JSON-схему результата команды
        /// </summary>
        /// <param name="commandName">Имя SAL-команды для построения схемы</param>
        /// <returns>JSON-схема результата команды</returns>
        public JSchema GetResultSchema(string commandName)
        {
            // An empty schema sets no type or properties, so any result value satisfies it.
            var schema = new JSchema();
            return schema;
        }
    }
}
