/*
 * Handles the Contours.Config command. The incoming JSON object is validated under the "Config"
 * rules and passed to the runtime CRUD service registered as "Contour" under the same operation
 * name. Whatever that service returns is published as a Success result, and any exception raised
 * on the way is published as an error result instead.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;

namespace CRUD.Contour;

[SalCommandName("Contours.Config")]
public class ContourConfigCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
{
	// ------------------------------
	// Поля
	// ------------------------------
	private readonly ICRUDServiceManager _manager;
	private readonly ISalClient _salClient;

	// ------------------------------
	// Конструктор
	// ------------------------------
	public ContourConfigCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient,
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
			// If validation fails, the handler stops here, so the model is neither looked up nor
			// executed and this method publishes nothing.
			if (!await ValidateCommand("Config", command, commandContext)) return;

			// Выполняем команду CRUD-модели
			var result = await (_manager.GetService("Contour") ??
				throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель '{"Contour"}' не загружена в рантайме"))
				.ExecuteAsync("Config", command);

			// Публикуем результат выполнения команды
			await _salClient.PublishResultAsync(result, "Success", commandContext);
		}
		catch (Exception e)
		{
			// This also catches the ModelNotLoaded exception thrown when GetService returns null
			// for "Contour", turning it into a published DTO.
			await _salClient.PublishResultAsync(e.ToDto(), commandContext);
		}
	}

	// ------------------------------
	// Методы для получения схем
	// ------------------------------
	public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
	{
		// The only requirement is that the payload is a JSON object. No properties are declared,
		// and commandName is not used.
		return new JSchema
		{
			Type = JSchemaType.Object
		};
	}

	/// <summary>
	/// An empty JSchema places no constraints on the result.
	/// </summary>
	public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
	{
		return new JSchema();
	}

}
