/*
 * Six command handlers expose the EnvironmentValue CRUD model as SAL commands, each bound by its
 * attribute to one "EnvironmentValues.*" command name. Each Handle call first checks the incoming
 * JSON with the base class's ValidateCommand under its operation name. It then looks up the
 * "EnvironmentValue" service from the manager, runs the operation of the same name and publishes
 * the result with status "Success" on the command context. Exceptions from validation, lookup or
 * execution are published as an error DTO instead. GetCommandSchema describes the accepted input
 * for each handler, and GetResultSchema returns an empty schema.
 */
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json;

namespace CRUD.EnvironmentValue;

/// <summary>
/// Низкоуровневый обработчик команд CRUD модели
/// EnvironmentValue.
/// </summary>
[SalCommandName("EnvironmentValues.DeleteList")]
public class EnvironmentValueDeleteListCommandHandler : BaseModelValidation, ICommonCommandHandler2
{
    /// <summary>
    /// Resolves model services by name; it is queried on every Handle call rather than once at
    /// construction, so each call sees the manager's current state.
    /// </summary>
    private readonly ICRUDServiceManager _manager;
    /// <summary>
    /// The same client is handed to the base class and is used here to publish both success and
    /// error replies.
    /// </summary>
    private readonly ISalClient _salClient;

    /// <summary>
    /// The base class receives the client and EnvironmentValueConfig.Value; ValidateCommand relies
    /// on them, so both must be ready before Handle runs.
    /// </summary>
    public EnvironmentValueDeleteListCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, EnvironmentValueConfig.Value)
    {
        _manager = manager;
        _salClient = salClient;
    }

    public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
    {
        try
        {
            // The string passed here must match the operation executed below. When validation
            // returns false, this method neither executes nor publishes anything.
            if (await ValidateCommand("DeleteList", command, commandContext))
            {
                // A null service is turned into a "ModelNotLoaded" exception, which the catch
                // below publishes as an error rather than letting it escape.
                var crudService = _manager.GetService("EnvironmentValue") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'EnvironmentValue' не загружена в рантайме");
                var result = await crudService.ExecuteAsync("DeleteList", command);
                // The raw result from ExecuteAsync is published unchanged, tagged "Success", to
                // the context of the incoming command.
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
        }
        catch (Exception e)
        {
            // Any exception from the steps above ends here, so the caller gets an error reply for
            // the same command context instead of no reply.
            await _salClient.PublishResultAsync(SalError.ToDto(e), commandContext);
        }
    }

    /// <summary>
    /// Returns the same schema whatever commandName is. Ids is an array of integers, for example
    /// {"Ids":[3,7]}, and it is not listed as required.
    /// </summary>
    public JSchema GetCommandSchema(string commandName)
    {
        return new JSchema {
            Type = JSchemaType.Object,
            Properties =
            {
                ["Ids"] = new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Integer } }},
            },
        };
    }

    /// <summary>
    /// An empty JSchema places no constraint, so any result value satisfies it.
    /// </summary>
    public JSchema GetResultSchema(string commandName)
    {
        return new JSchema {
        };
    }
}

/// <summary>
/// Низкоуровневый обработчик команд CRUD модели
/// EnvironmentValue.
/// </summary>
[SalCommandName("EnvironmentValues.Get")]
public class EnvironmentValueGetCommandHandler : BaseModelValidation, ICommonCommandHandler2
{
    private readonly ICRUDServiceManager _manager;
    private readonly ISalClient _salClient;

    /// <summary>
    /// Wiring is identical to the other handlers; only the command name and the operation string
    /// differ.
    /// </summary>
    public EnvironmentValueGetCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, EnvironmentValueConfig.Value)
    {
        _manager = manager;
        _salClient = salClient;
    }

    public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
    {
        try
        {
            // Validation runs under "Get", the same name later given to ExecuteAsync; changing one
            // without the other splits the schema check from the operation.
            if (await ValidateCommand("Get", command, commandContext))
            {
                // Lookup uses the model name "EnvironmentValue", not the command prefix
                // "EnvironmentValues".
                var crudService = _manager.GetService("EnvironmentValue") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'EnvironmentValue' не загружена в рантайме");
                var result = await crudService.ExecuteAsync("Get", command);
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
        }
        catch (Exception e)
        {
            // Errors go out through the single-argument overload, which takes no explicit status,
            // unlike the success path.
            await _salClient.PublishResultAsync(SalError.ToDto(e), commandContext);
        }
    }

    public JSchema GetCommandSchema(string commandName)
    {
        // Accepts a single integer Id, for example {"Id":5}. A string such as "5" does not match
        // the Integer type, and Id is not required.
        return new JSchema {
            Type = JSchemaType.Object,
            Properties =
            {
                ["Id"] = new JSchema { Type = JSchemaType.Integer },
            },
        };
    }

    public JSchema GetResultSchema(string commandName)
    {
        // Result shape is left unconstrained here as well.
        return new JSchema {
        };
    }
}

/// <summary>
/// Низкоуровневый обработчик команд CRUD модели
/// EnvironmentValue.
/// </summary>
[SalCommandName("EnvironmentValues.GetAll")]
public class EnvironmentValueGetAllCommandHandler : BaseModelValidation, ICommonCommandHandler2
{
    private readonly ICRUDServiceManager _manager;
    private readonly ISalClient _salClient;

    public EnvironmentValueGetAllCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, EnvironmentValueConfig.Value)
    {
        _manager = manager;
        _salClient = salClient;
    }

    public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
    {
        try
        {
            // The "GetAll" operation receives the whole command object, including any Limit.
            if (await ValidateCommand("GetAll", command, commandContext))
            {
                var crudService = _manager.GetService("EnvironmentValue") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'EnvironmentValue' не загружена в рантайме");
                var result = await crudService.ExecuteAsync("GetAll", command);
                // Publishing happens only after ExecuteAsync completes, so an exception during
                // execution yields only the error reply.
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
        }
        catch (Exception e)
        {
            await _salClient.PublishResultAsync(SalError.ToDto(e), commandContext);
        }
    }

    public JSchema GetCommandSchema(string commandName)
    {
        // Limit may be an integer or null. Default 1000 is schema metadata describing the expected
        // fallback; the command object passed to ExecuteAsync is not modified here.
        return new JSchema {
            Type = JSchemaType.Object,
            Properties =
            {
                ["Limit"] = new JSchema { Type = JSchemaType.Integer | JSchemaType.Null, Default = 1000 },
            },
        };
    }

    public JSchema GetResultSchema(string commandName)
    {
        return new JSchema {
        };
    }
}

/// <summary>
/// Низкоуровневый обработчик команд CRUD модели
/// EnvironmentValue.
/// </summary>
[SalCommandName("EnvironmentValues.GetList")]
public class EnvironmentValueGetListCommandHandler : BaseModelValidation, ICommonCommandHandler2
{
    private readonly ICRUDServiceManager _manager;
    private readonly ISalClient _salClient;

    public EnvironmentValueGetListCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, EnvironmentValueConfig.Value)
    {
        _manager = manager;
        _salClient = salClient;
    }

    public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
    {
        try
        {
            // Same flow as DeleteList, but the result is whatever the "GetList" operation returns
            // for the given Ids.
            if (await ValidateCommand("GetList", command, commandContext))
            {
                var crudService = _manager.GetService("EnvironmentValue") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'EnvironmentValue' не загружена в рантайме");
                var result = await crudService.ExecuteAsync("GetList", command);
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
        }
        catch (Exception e)
        {
            await _salClient.PublishResultAsync(SalError.ToDto(e), commandContext);
        }
    }

    public JSchema GetCommandSchema(string commandName)
    {
        // Input shape matches DeleteList: an optional Ids array of integers, for example
        // {"Ids":[1,2,3]}.
        return new JSchema {
            Type = JSchemaType.Object,
            Properties =
            {
                ["Ids"] = new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Integer } }},
            },
        };
    }

    public JSchema GetResultSchema(string commandName)
    {
        return new JSchema {
        };
    }
}

/// <summary>
/// Низкоуровневый обработчик команд CRUD модели
/// EnvironmentValue.
/// </summary>
[SalCommandName("EnvironmentValues.QueryFilter")]
public class EnvironmentValueQueryFilterCommandHandler : BaseModelValidation, ICommonCommandHandler2
{
    private readonly ICRUDServiceManager _manager;
    private readonly ISalClient _salClient;

    public EnvironmentValueQueryFilterCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, EnvironmentValueConfig.Value)
    {
        _manager = manager;
        _salClient = salClient;
    }

    public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
    {
        try
        {
            // Filtering, paging and ordering are all carried inside the single command object
            // forwarded below.
            if (await ValidateCommand("QueryFilter", command, commandContext))
            {
                var crudService = _manager.GetService("EnvironmentValue") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'EnvironmentValue' не загружена в рантайме");
                var result = await crudService.ExecuteAsync("QueryFilter", command);
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
        }
        catch (Exception e)
        {
            await _salClient.PublishResultAsync(SalError.ToDto(e), commandContext);
        }
    }

    public JSchema GetCommandSchema(string commandName)
    {
        // Filter is an object or null with Operator "And" or "Or" and a Conditions array. Each
        // condition must match at least one of two shapes: a leaf (Name, Type, a Compare value
        // from the fixed list, and a Value of any JSON type) or a nested group (Operator plus a
        // Conditions array whose items are not further constrained). Neither shape lists required
        // properties, so a condition fails only when its properties break both shapes. Example:
        // {"Operator":"Or","Conditions":[{"Name":"Id","Compare":"In","Value":[1,2]}]}. Limit and
        // Offset page the results (defaults 10 and 0). When OrderBy is an object, it must contain
        // both Name and Desc.
        return new JSchema {
            Type = JSchemaType.Object,
            Properties =
            {
                ["Filter"] = new JSchema { Type = JSchemaType.Object | JSchemaType.Null, Properties = { ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = {"And", "Or"}}, ["Conditions"] = new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Object, AnyOf = { new JSchema { Type = JSchemaType.Object, Properties = { ["Name"] = new JSchema { Type = JSchemaType.String, Default = "Id"}, ["Type"] = new JSchema { Type = JSchemaType.String, Default = "long"}, ["Compare"] = new JSchema { Type = JSchemaType.String, Default = "Equal", Enum = {"Equal", "NotEqual", "LessThan", "LessThanOrEqual", "GreaterThan", "GreaterThanOrEqual", "StartsWith", "Contains", "EndsWith", "NotStartsWith", "NotContains", "NotEndsWith", "Regex", "NotRegex", "RegexCase", "NotRegexCase", "In", "NotIn", "IsNull", "IsNotNull", "Between", "NotBetween", "JsonIn", "JsonNotIn", "JsonPath", "JsonArrayIn", "JsonArrayNotIn"}}, ["Value"] = new JSchema { Type = JSchemaType.String | JSchemaType.Number | JSchemaType.Integer | JSchemaType.Boolean | JSchemaType.Object | JSchemaType.Array | JSchemaType.Null, Default = 1 } } }, new JSchema { Type = JSchemaType.Object, Properties = { ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = {"And", "Or"}}, ["Conditions"] = new JSchema { Type = JSchemaType.Array } } } } } } } } },
                ["Limit"] = new JSchema { Type = JSchemaType.Integer | JSchemaType.Null, Default = 10 },
                ["Offset"] = new JSchema { Type = JSchemaType.Integer | JSchemaType.Null, Default = 0 },
                ["OrderBy"] = new JSchema { Type = JSchemaType.Object | JSchemaType.Null, Required = {"Name","Desc"}, Properties = { ["Name"] = new JSchema { Type = JSchemaType.String, Default = "Id"}, ["Desc"] = new JSchema { Type = JSchemaType.Boolean, Default = true } } },
            },
        };
    }

    /// <summary>
    /// No result schema is declared for the filtered list.
    /// </summary>
    public JSchema GetResultSchema(string commandName)
    {
        return new JSchema {
        };
    }
}

/// <summary>
/// Низкоуровневый обработчик команд CRUD модели
/// EnvironmentValue.
/// </summary>
[SalCommandName("EnvironmentValues.QueryFilterFirst")]
public class EnvironmentValueQueryFilterFirstCommandHandler : BaseModelValidation, ICommonCommandHandler2
{
    private readonly ICRUDServiceManager _manager;
    private readonly ISalClient _salClient;

    public EnvironmentValueQueryFilterFirstCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, EnvironmentValueConfig.Value)
    {
        _manager = manager;
        _salClient = salClient;
    }

    public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
    {
        try
        {
            // "QueryFilterFirst" uses the same filter shape as QueryFilter but is validated and
            // executed under its own operation name.
            if (await ValidateCommand("QueryFilterFirst", command, commandContext))
            {
                var crudService = _manager.GetService("EnvironmentValue") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'EnvironmentValue' не загружена в рантайме");
                var result = await crudService.ExecuteAsync("QueryFilterFirst", command);
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
        }
        catch (Exception e)
        {
            // Error replies have the same form for every handler, because each one routes
            // exceptions through SalError.ToDto.
            await _salClient.PublishResultAsync(SalError.ToDto(e), commandContext);
        }
    }

    /// <summary>
    /// Filter and OrderBy repeat the QueryFilter definitions; Limit and Offset are replaced by
    /// Default, a boolean or null whose schema default is false. Edits to the filter shape must be
    /// made in both handlers to keep them consistent.
    /// </summary>
    public JSchema GetCommandSchema(string commandName)
    {
        return new JSchema {
            Type = JSchemaType.Object,
            Properties =
            {
                ["Filter"] = new JSchema { Type = JSchemaType.Object | JSchemaType.Null, Properties = { ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = {"And", "Or"}}, ["Conditions"] = new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Object, AnyOf = { new JSchema { Type = JSchemaType.Object, Properties = { ["Name"] = new JSchema { Type = JSchemaType.String, Default = "Id"}, ["Type"] = new JSchema { Type = JSchemaType.String, Default = "long"}, ["Compare"] = new JSchema { Type = JSchemaType.String, Default = "Equal", Enum = {"Equal", "NotEqual", "LessThan", "LessThanOrEqual", "GreaterThan", "GreaterThanOrEqual", "StartsWith", "Contains", "EndsWith", "NotStartsWith", "NotContains", "NotEndsWith", "Regex", "NotRegex", "RegexCase", "NotRegexCase", "In", "NotIn", "IsNull", "IsNotNull", "Between", "NotBetween", "JsonIn", "JsonNotIn", "JsonPath", "JsonArrayIn", "JsonArrayNotIn"}}, ["Value"] = new JSchema { Type = JSchemaType.String | JSchemaType.Number | JSchemaType.Integer | JSchemaType.Boolean | JSchemaType.Object | JSchemaType.Array | JSchemaType.Null, Default = 1 } } }, new JSchema { Type = JSchemaType.Object, Properties = { ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum = {"And", "Or"}}, ["Conditions"] = new JSchema { Type = JSchemaType.Array } } } } } } } } },
                ["Default"] = new JSchema { Type = JSchemaType.Boolean | JSchemaType.Null, Default = false },
                ["OrderBy"] = new JSchema { Type = JSchemaType.Object | JSchemaType.Null, Required = {"Name","Desc"}, Properties = { ["Name"] = new JSchema { Type = JSchemaType.String, Default = "Id"}, ["Desc"] = new JSchema { Type = JSchemaType.Boolean, Default = true } } },
            },
        };
    }

    /// <summary>
    /// An empty schema here leaves the shape of the single returned item undeclared.
    /// </summary>
    public JSchema GetResultSchema(string commandName)
    {
        return new JSchema {
        };
    }
}
