/*
 * Exposes six operations of the FrontProcessHandler CRUD model as bus commands: delete a list, get
 * one, get all, get a list, filtered query and first filtered match. Each handler takes the same
 * path. The command JSON goes through the inherited ValidateCommand. Then the CRUD service named
 * "FrontProcessHandler" is fetched from the injected manager and runs the operation of the same
 * name. Its result is published as "Success" through the SAL client. Any exception on that path is
 * turned into a "Fatal" error DTO and published instead. Each class also supplies a JSON Schema
 * for its command input and an empty schema for its result.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;

namespace CRUD.FrontProcessHandler;

/// <summary>
/// Обработчик CRUD модели(команды) FrontProcessHandler.DeleteList
/// </summary>
[SalCommandName("FrontProcessHandlers.DeleteList")]
public class FrontProcessHandlerDeleteListCommandHandler: BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator 
{
	/// <summary>
	/// The service is looked up again on every Handle call rather than stored, so no handler holds
	/// a service instance between commands.
	/// </summary>
	private readonly ICRUDServiceManager _manager;
	/// <summary>
	/// This is the same client handed to the base class, and it carries both success and error
	/// replies.
	/// </summary>
	private readonly ISalClient _salClient;

	/// <summary>
	/// The base receives the client and the shared FrontProcessHandlerConfig.Value, so all six
	/// handlers validate against one model configuration.
	/// </summary>
	public FrontProcessHandlerDeleteListCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
		: base(salClient, FrontProcessHandlerConfig.Value)
	{
		_manager = manager;
		_salClient = salClient;
	}

	public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
	{
		try
		{
			// A false result ends the call here, with no publish from this method and no call to
			// the CRUD service.
			if (! (await ValidateCommand("DeleteList", command, commandContext)))
				return;
			
			// The "?? throw" turns a missing service into an exception tagged "ModelNotLoaded",
			// which the catch below reports like any other failure. The operation string must
			// match the one passed to ValidateCommand, or validation and execution would refer to
			// different operations.
			var result = await (_manager.GetService("FrontProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("DeleteList", command);
			// This runs only after ExecuteAsync completes. If this publish throws, the catch sends
			// a Fatal reply on the same context.
			await _salClient.PublishResultAsync(result, "Success", commandContext);
		}
		catch (Exception e)
		{
			// Validation, lookup, execution and success-publish failures all end here. An
			// exception thrown by this publish is not caught and reaches the caller of Handle.
			await _salClient.PublishResultAsync(SalError.ToDto(e, "Fatal"), commandContext);
		}
	}

	/// <summary>
	/// commandName is ignored. Ids is declared but not required, and extra properties are not
	/// forbidden. So {} and {"Ids":[3,7]} pass, while {"Ids":["3"]} fails on the item type.
	/// </summary>
	public JSchema GetCommandSchema(string commandName)
	{
    return new JSchema 
    { 
        Type = JSchemaType.Object, 
        Properties = 
        {
            ["Ids"] = new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Integer }} }
        }
    };
	}
	
	/// <summary>
	/// An empty JSchema places no constraint, so any result shape is accepted.
	/// </summary>
	public JSchema GetResultSchema(string commandName)
	{
		return new JSchema();
	}
}

/// <summary>
/// Обработчик CRUD модели(команды) FrontProcessHandler.Get
/// </summary>
[SalCommandName("FrontProcessHandlers.Get")]
public class FrontProcessHandlerGetCommandHandler: BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator 
{
	private readonly ICRUDServiceManager _manager;
	private readonly ISalClient _salClient;

	public FrontProcessHandlerGetCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
		: base(salClient, FrontProcessHandlerConfig.Value)
	{
		_manager = manager;
		_salClient = salClient;
	}

	public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
	{
		try
		{
			// Same early exit as the other handlers: a rejected "Get" command never reaches the
			// service.
			if (! (await ValidateCommand("Get", command, commandContext)))
				return;
			
			// The service is resolved exactly as in DeleteList, with only the operation name
			// changed to "Get".
			var result = await (_manager.GetService("FrontProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("Get", command);
			await _salClient.PublishResultAsync(result, "Success", commandContext);
		}
		catch (Exception e)
		{
			await _salClient.PublishResultAsync(SalError.ToDto(e, "Fatal"), commandContext);
		}
	}

	public JSchema GetCommandSchema(string commandName)
	{
    // Id is an optional integer, so {"Id":5} passes and {"Id":"5"} fails. An object without Id is
    // still valid against this schema.
    return new JSchema 
    { 
        Type = JSchemaType.Object, 
        Properties = 
        {
            ["Id"] = new JSchema { Type = JSchemaType.Integer }
        }
    };
	}
	
	public JSchema GetResultSchema(string commandName)
	{
		// There is no result constraint, as in the other handlers.
		return new JSchema();
	}
}

/// <summary>
/// Обработчик CRUD модели(команды) FrontProcessHandler.GetAll
/// </summary>
[SalCommandName("FrontProcessHandlers.GetAll")]
public class FrontProcessHandlerGetAllCommandHandler: BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator 
{
	private readonly ICRUDServiceManager _manager;
	private readonly ISalClient _salClient;

	public FrontProcessHandlerGetAllCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
		: base(salClient, FrontProcessHandlerConfig.Value)
	{
		_manager = manager;
		_salClient = salClient;
	}

	public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
	{
		try
		{
			if (! (await ValidateCommand("GetAll", command, commandContext)))
				return;
			
			// "GetAll" is passed the whole command object as received, even though its schema
			// declares no properties.
			var result = await (_manager.GetService("FrontProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("GetAll", command);
			await _salClient.PublishResultAsync(result, "Success", commandContext);
		}
		catch (Exception e)
		{
			await _salClient.PublishResultAsync(SalError.ToDto(e, "Fatal"), commandContext);
		}
	}

	public JSchema GetCommandSchema(string commandName)
	{
    // Only the top-level type is checked. Any object, including {}, passes, and any properties it
    // carries are unchecked.
    return new JSchema { Type = JSchemaType.Object };
	}
	
	public JSchema GetResultSchema(string commandName)
	{
		return new JSchema();
	}
}

/// <summary>
/// Обработчик CRUD модели(команды) FrontProcessHandler.GetList
/// </summary>
[SalCommandName("FrontProcessHandlers.GetList")]
public class FrontProcessHandlerGetListCommandHandler: BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator 
{
	private readonly ICRUDServiceManager _manager;
	private readonly ISalClient _salClient;

	public FrontProcessHandlerGetListCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
		: base(salClient, FrontProcessHandlerConfig.Value)
	{
		_manager = manager;
		_salClient = salClient;
	}

	public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
	{
		try
		{
			if (! (await ValidateCommand("GetList", command, commandContext)))
				return;
			
			// The operation name "GetList" goes to the same service as DeleteList, with the same
			// Ids input shape.
			var result = await (_manager.GetService("FrontProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("GetList", command);
			await _salClient.PublishResultAsync(result, "Success", commandContext);
		}
		catch (Exception e)
		{
			await _salClient.PublishResultAsync(SalError.ToDto(e, "Fatal"), commandContext);
		}
	}

	public JSchema GetCommandSchema(string commandName)
	{
    // This is the same shape as DeleteList: an optional array of integers under Ids.
    return new JSchema 
    { 
        Type = JSchemaType.Object, 
        Properties = 
        {
            ["Ids"] = new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Integer }} }
        }
    };
	}
	
	public JSchema GetResultSchema(string commandName)
	{
		return new JSchema();
	}
}

/// <summary>
/// Обработчик CRUD модели(команды) FrontProcessHandler.QueryFilter
/// </summary>
[SalCommandName("FrontProcessHandlers.QueryFilter")]
public class FrontProcessHandlerQueryFilterCommandHandler: BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator 
{
	private readonly ICRUDServiceManager _manager;
	private readonly ISalClient _salClient;

	public FrontProcessHandlerQueryFilterCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
		: base(salClient, FrontProcessHandlerConfig.Value)
	{
		_manager = manager;
		_salClient = salClient;
	}

	public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
	{
		try
		{
			if (! (await ValidateCommand("QueryFilter", command, commandContext)))
				return;
			
			// The raw command, including any Filter, Limit, Offset and OrderBy, is handed to the
			// service unchanged. Defaults declared in the schema are annotations only and are not
			// filled into the command here.
			var result = await (_manager.GetService("FrontProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("QueryFilter", command);
			await _salClient.PublishResultAsync(result, "Success", commandContext);
		}
		catch (Exception e)
		{
			await _salClient.PublishResultAsync(SalError.ToDto(e, "Fatal"), commandContext);
		}
	}

	public JSchema GetCommandSchema(string commandName)
	{
    // Filter is null or a group with Operator ("And" or "Or") and Conditions. Each condition must
    // match at least one AnyOf branch. One branch is a leaf with Name, Type, Compare (one of the
    // listed operators) and a Value of any JSON type. The other is a nested group whose own
    // Conditions array has no item schema, so deeper levels are not checked. Limit and Offset are
    // nullable integers. OrderBy, when present, must have both Name and Desc. Example:
    // {"Filter":{"Operator":"Or","Conditions":[{"Name":"Id","Compare":"In","Value":[1,2]}]},"Limit":10}.
    return new JSchema 
    { 
        Type = JSchemaType.Object, 
        Properties = 
        {
            ["Filter"] = new JSchema { Type = JSchemaType.Object | JSchemaType.Null, Properties = { ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } }, ["Conditions"] = new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Object, AnyOf = { new JSchema { Type = JSchemaType.Object, Properties = { ["Name"] = new JSchema { Type = JSchemaType.String, Default = "Id" }, ["Type"] = new JSchema { Type = JSchemaType.String, Default = "long" }, ["Compare"] = new JSchema { Type = JSchemaType.String, Default = "Equal", Enum = { "Equal", "NotEqual", "LessThan", "LessThanOrEqual", "GreaterThan", "GreaterThanOrEqual", "StartsWith", "Contains", "EndsWith", "NotStartsWith", "NotContains", "NotEndsWith", "Regex", "NotRegex", "RegexCase", "NotRegexCase", "In", "NotIn", "IsNull", "IsNotNull", "Between", "NotBetween", "JsonIn", "JsonNotIn", "JsonPath", "JsonArrayIn", "JsonArrayNotIn" } }, ["Value"] = new JSchema { Type = JSchemaType.Integer | JSchemaType.String | JSchemaType.Number | JSchemaType.Boolean | JSchemaType.Array | JSchemaType.Object | JSchemaType.Null, Default = 1 } } }, new JSchema { Type = JSchemaType.Object, Properties = { ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } }, ["Conditions"] = new JSchema { Type = JSchemaType.Array } } } }} }} }, ["Limit"] = new JSchema { Type = JSchemaType.Integer | JSchemaType.Null, Default = 10 }, ["Offset"] = new JSchema { Type = JSchemaType.Integer | JSchemaType.Null, Default = 0 }, ["OrderBy"] = new JSchema { Type = JSchemaType.Object | JSchemaType.Null, Required = { "Name", "Desc" }, Properties = { ["Name"] = new JSchema { Type = JSchemaType.String, Default = "Id" }, ["Desc"] = new JSchema { Type = JSchemaType.Boolean, Default = true } } } }
        }
    };
	}
	
	public JSchema GetResultSchema(string commandName)
	{
		return new JSchema();
	}
}

/// <summary>
/// Обработчик CRUD модели(команды) FrontProcessHandler.QueryFilterFirst
/// </summary>
[SalCommandName("FrontProcessHandlers.QueryFilterFirst")]
public class FrontProcessHandlerQueryFilterFirstCommandHandler: BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator 
{
	private readonly ICRUDServiceManager _manager;
	private readonly ISalClient _salClient;

	public FrontProcessHandlerQueryFilterFirstCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
		: base(salClient, FrontProcessHandlerConfig.Value)
	{
		_manager = manager;
		_salClient = salClient;
	}

	public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
	{
		try
		{
			// The validation key "QueryFilterFirst" differs from "QueryFilter", so the two
			// commands are checked under separate operation names.
			if (! (await ValidateCommand("QueryFilterFirst", command, commandContext)))
				return;
			
			// This asks the service for the first match through the "QueryFilterFirst" operation.
			// What comes back on no match is decided by the service, not here.
			var result = await (_manager.GetService("FrontProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'FrontProcessHandler' не загружена в рантайме")).ExecuteAsync("QueryFilterFirst", command);
			await _salClient.PublishResultAsync(result, "Success", commandContext);
		}
		catch (Exception e)
		{
			await _salClient.PublishResultAsync(SalError.ToDto(e, "Fatal"), commandContext);
		}
	}

	public JSchema GetCommandSchema(string commandName)
	{
    // The Filter and OrderBy parts are identical to QueryFilter. Limit and Offset are replaced by
    // a nullable boolean Default, whose declared default is false. An example that passes is
    // {"Filter":null,"Default":true,"OrderBy":{"Name":"Id","Desc":false}}. An OrderBy holding only
    // Name fails the required check.
    return new JSchema 
    { 
        Type = JSchemaType.Object, 
        Properties = 
        {
            ["Filter"] = new JSchema { Type = JSchemaType.Object | JSchemaType.Null, Properties = { ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } }, ["Conditions"] = new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Object, AnyOf = { new JSchema { Type = JSchemaType.Object, Properties = { ["Name"] = new JSchema { Type = JSchemaType.String, Default = "Id" }, ["Type"] = new JSchema { Type = JSchemaType.String, Default = "long" }, ["Compare"] = new JSchema { Type = JSchemaType.String, Default = "Equal", Enum = { "Equal", "NotEqual", "LessThan", "LessThanOrEqual", "GreaterThan", "GreaterThanOrEqual", "StartsWith", "Contains", "EndsWith", "NotStartsWith", "NotContains", "NotEndsWith", "Regex", "NotRegex", "RegexCase", "NotRegexCase", "In", "NotIn", "IsNull", "IsNotNull", "Between", "NotBetween", "JsonIn", "JsonNotIn", "JsonPath", "JsonArrayIn", "JsonArrayNotIn" } }, ["Value"] = new JSchema { Type = JSchemaType.Integer | JSchemaType.String | JSchemaType.Number | JSchemaType.Boolean | JSchemaType.Array | JSchemaType.Object | JSchemaType.Null, Default = 1 } } }, new JSchema { Type = JSchemaType.Object, Properties = { ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = { "And", "Or" } }, ["Conditions"] = new JSchema { Type = JSchemaType.Array } } } }} }} }, ["Default"] = new JSchema { Type = JSchemaType.Boolean | JSchemaType.Null, Default = false }, ["OrderBy"] = new JSchema { Type = JSchemaType.Object | JSchemaType.Null, Required = { "Name", "Desc" }, Properties = { ["Name"] = new JSchema { Type = JSchemaType.String, Default = "Id" }, ["Desc"] = new JSchema { Type = JSchemaType.Boolean, Default = true } } } }
        }
    };
	}
	
	public JSchema GetResultSchema(string commandName)
	{
		// The result schema is again empty, so it never rejects a published result.
		return new JSchema();
	}
}
