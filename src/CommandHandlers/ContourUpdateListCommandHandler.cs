/*
 * Handles the Contours.UpdateList command. It validates under the "UpdateList" rules and hands the
 * whole command to the "Contour" CRUD service in one ExecuteAsync call. The returned value, or any
 * caught exception, is then published. The schema describes a Models array whose items use the
 * same model schema as the single Update command.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.CRUD.Core.Syntax.Common;
using SAL.Infrastructure;

namespace CRUD.Contour;

[SalCommandName("Contours.UpdateList")]
public class ContourUpdateListCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
{
	// ------------------------------
	// Поля
	// ------------------------------
	private readonly ICRUDServiceManager _manager;
	private readonly ISalClient _salClient;

	// ------------------------------
	// Конструктор
	// ------------------------------
	public ContourUpdateListCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient,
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
			// A failed validation ends the call before the model service is touched, and this
			// method publishes no result for it.
			if (!await ValidateCommand("UpdateList", command, commandContext)) return;

			// Выполняем команду CRUD-модели
			var result = await (_manager.GetService("Contour") ??
				throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель '{"Contour"}' не загружена в рантайме"))
				.ExecuteAsync("UpdateList", command);

			// Публикуем результат выполнения команды
			await _salClient.PublishResultAsync(result, "Success", commandContext);
		}
		catch (Exception e)
		{
			// Any exception, including ModelNotLoaded from a missing "Contour" service, is
			// converted to a DTO and published.
			await _salClient.PublishResultAsync(e.ToDto(), commandContext);
		}
	}

	// ------------------------------
	// Методы для получения схем
	// ------------------------------
	public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
	{
		// Models is described as an array whose items all share one schema, built from _config
		// with the flag true, exactly as Update builds its Model. The array has no length limits.
		return new JSchema
		{
			Type = JSchemaType.Object,
			Properties = {
		["Models"] = new JSchema {
			Type = JSchemaType.Array,
			Items = { SyntaxHelper.GetJSchema(_config, true) }
		}
	}
		};
	}

	/// <summary>
	/// No result schema is declared, so any returned JSON is described as valid.
	/// </summary>
	public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
	{
		return new JSchema();
	}

}
