/*
 * Handles the Contours.QueryFilterSingle command. It follows the same path as the other Contour
 * handlers: it validates under the "QueryFilterSingle" rules, fails with ModelNotLoaded when no
 * "Contour" service is registered, executes the command and publishes either the result or the
 * caught exception. Most of this file describes the accepted payload, which is an optional
 * recursive filter tree plus a Default flag.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;

namespace CRUD.Contour;

[SalCommandName("Contours.QueryFilterSingle")]
public class ContourQueryFilterSingleCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
{
	// ------------------------------
	// Поля
	// ------------------------------
	private readonly ICRUDServiceManager _manager;
	private readonly ISalClient _salClient;

	// ------------------------------
	// Конструктор
	// ------------------------------
	public ContourQueryFilterSingleCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient,
		ContourConfig.Value)
	{
		_manager = manager;
		_salClient = salClient;
	}

	// ------------------------------
	// Методы
	// ------------------------------
	public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
	{
		try
		{
			// On failed validation, the handler returns without querying the model and without
			// publishing a result of its own.
			if (!await ValidateCommand("QueryFilterSingle", command, commandContext)) return;

			// Выполняем команду CRUD-модели
			var result = await (_manager.GetService("Contour") ?? 
				throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель '{"Contour"}' не загружена в рантайме"))
				.ExecuteAsync("QueryFilterSingle", command);

			// Публикуем результат выполнения команды
			await _salClient.PublishResultAsync(result, "Success", commandContext);
		}
		catch (Exception e)
		{
			// Every exception from validation, service lookup, execution or the success publish
			// ends up here as an error DTO.
			await _salClient.PublishResultAsync(e.ToDto(), commandContext);
		}
	}

	// ------------------------------
	// Методы для получения схем
	// ------------------------------
	public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
	{
		// The combined flags make Filter accept either an object or an explicit null. Default
		// likewise accepts a boolean or null and defaults to false. Inside Filter, Operator is
		// limited to "And" or "Or" and defaults to "And", and Conditions is an array of condition
		// entries.
		return new JSchema
		{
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
							// Each entry in Conditions may be either a leaf comparison or a nested
							// group with its own Operator and Conditions. The nested group's
							// Conditions declares no item schema, so entries below the first level
							// are checked only as array contents.
							Type = JSchemaType.Object,
							AnyOf = {
								new JSchema {
									// A leaf comparison names a field, a type and one of the
									// listed Compare operators, with a Value of any JSON type.
									// When a property is omitted, the defaults describe Name "Id",
									// Type "long", Compare "Equal" and Value 1.
									Type = JSchemaType.Object,
									Properties = {
										["Name"] = new JSchema { Type = JSchemaType.String, Default = "Id" },
										["Type"] = new JSchema { Type = JSchemaType.String, Default = "long" },
										["Compare"] = new JSchema {
											Type = JSchemaType.String,
											Default = "Equal",
											Enum = {
												"Equal", "NotEqual", "LessThan", "LessThanOrEqual", "GreaterThan",
												"GreaterThanOrEqual", "StartsWith", "Contains", "EndsWith",
												"NotStartsWith", "NotContains", "NotEndsWith", "Regex", "NotRegex",
												"RegexCase", "NotRegexCase", "In", "NotIn", "IsNull", "IsNotNull",
												"Between", "NotBetween", "JsonIn", "JsonNotIn", "JsonPath",
												"JsonArrayIn", "JsonArrayNotIn"
											}
										},
										["Value"] = new JSchema {
											Type = JSchemaType.String | JSchemaType.Number | JSchemaType.Integer |
												JSchemaType.Boolean | JSchemaType.Object | JSchemaType.Array |
												JSchemaType.Null,
											Default = 1
										}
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
				}
			}
		},
		["Default"] = new JSchema { Type = JSchemaType.Boolean | JSchemaType.Null, Default = false }
	}
		};
	}

	/// <summary>
	/// The result schema is empty, so it describes any JSON value.
	/// </summary>
	public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
	{
		return new JSchema();
	}

}
