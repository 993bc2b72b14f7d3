/*
 * Exposes EnvironmentValue operations as message commands: single filtered query, single update,
 * list update, and reading the model config. Each handler runs the same steps: it validates the
 * incoming JObject with the inherited ValidateCommand using the handler's action name. It then
 * resolves the "EnvironmentValue" service from ICRUDServiceManager, runs ExecuteAsync with that
 * same action name, and publishes the result with status "Success". Any exception along the way is
 * turned into a DTO marked "Fatal" and published to the same command context, so the caller gets a
 * reply in both cases. The command schemas describe the expected input, and each handler ignores
 * the commandName argument.
 */
namespace CRUD.EnvironmentValue;

using SAL.API;
using SAL.API.Schema;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.CRUD.Core.Settings;
using SAL.CRUD.Core.Syntax.Common;
using SAL.Infrastructure;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json.Linq;

/// <summary>
/// Returns at most one matching EnvironmentValue, selected by a nested And/Or filter.
/// </summary>
[SalCommandName("EnvironmentValues.QueryFilterSingle")]
public class EnvironmentValueQueryFilterSingleCommandHandler : BaseModelValidation, ICommonCommandHandler2
{
    /// <summary>
    /// Used at call time to look up the runtime CRUD service by model name.
    /// </summary>
    private readonly ICRUDServiceManager _manager;
    private readonly ISalClient _salClient;

    /// <summary>
    /// Passes EnvironmentValueConfig.Value to the base class, which sets up the validation and the
    /// _config used by schema building.
    /// </summary>
    public EnvironmentValueQueryFilterSingleCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, EnvironmentValueConfig.Value)
    {
        _manager = manager;
        _salClient = salClient;
    }

    public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
    {
        try
        {
            // When validation fails the handler returns without publishing here, so whatever reply
            // the caller gets comes from ValidateCommand itself.
            if (!await ValidateCommand("QueryFilterSingle", command, commandContext)) return;

            // A null service means the model is not loaded at runtime; the exception is caught
            // below and published as a "Fatal" error rather than left to escape.
            var service = _manager.GetService("EnvironmentValue") ??
                throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель 'EnvironmentValue' не загружена в рантайме", null, null);

            // The action string has to match the name used in validation and a handler the service
            // knows.
            var model = await service.ExecuteAsync("QueryFilterSingle", command);
            await _salClient.PublishResultAsync(model, "Success", commandContext);
        }
        catch (Exception ex)
        {
            // Every failure becomes a "Fatal" DTO, whether it is a missing service or an execution
            // error.
            var error = SalError.ToDto(ex, "Fatal");
            await _salClient.PublishResultAsync(error, commandContext);
        }
    }

    /// <summary>
    /// The command is an object with an optional Filter, which may be null, and a Default flag,
    /// which is boolean or null with default false. Filter has Operator ("And" or "Or") and
    /// Conditions. For example:
    /// {"Filter":{"Operator":"And","Conditions":[{"Name":"Id","Type":"long","Compare":"Equal","Value":1}]}}.
    /// </summary>
    public JSchema GetCommandSchema(string commandName)
    {
        return new JSchema
        {
            Type = JSchemaType.Object,
            Properties = {
                            ["Filter"] = new JSchema {
                                Type = JSchemaType.Object | JSchemaType.Null,
                                Properties = {
                                    ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum= {"And","Or"} },
                                    ["Conditions"] = new JSchema {
                                        Type = JSchemaType.Array,
                                        Items = {
                                            new JSchema {
                                                // Each condition must match at least one of two
                                                // shapes: a leaf comparison or a nested group.
                                                Type = JSchemaType.Object,
                                                AnyOf = {
                                                    new JSchema {
                                                        // The leaf shape names a field and its type, a
                                                        // comparison operator from the enum, and a Value
                                                        // that can be any JSON type. The Value suits the
                                                        // operator, for example an array for In or two
                                                        // bounds for Between.
                                                        Type = JSchemaType.Object,
                                                        Properties = {
                                                            ["Name"] = new JSchema { Type = JSchemaType.String, Default = "Id" },
                                                            ["Type"] = new JSchema { Type = JSchemaType.String, Default = "long" },
                                                            ["Compare"] = new JSchema { Type = JSchemaType.String, Default = "Equal", Enum = {
                                                                "Equal", "NotEqual", "LessThan", "LessThanOrEqual", "GreaterThan", "GreaterThanOrEqual",
                                                                "StartsWith", "Contains", "EndsWith", "NotStartsWith", "NotContains", "NotEndsWith",
                                                                "Regex", "NotRegex", "RegexCase", "NotRegexCase", "In", "NotIn", "IsNull", "IsNotNull",
                                                                "Between", "NotBetween", "JsonIn", "JsonNotIn", "JsonPath", "JsonArrayIn", "JsonArrayNotIn" } },
                                                            ["Value"] = new JSchema { Type = JSchemaType.String | JSchemaType.Number | JSchemaType.Integer | JSchemaType.Boolean | JSchemaType.Object | JSchemaType.Array | JSchemaType.Null, Default = 1 },
                                                        },
                                                    },
                                                    new JSchema {
                                                        Type = JSchemaType.Object,
                                                        Properties = {
                                                            ["Operator"] = new JSchema { Type = JSchemaType.String, Default = "And", Enum= {"And","Or"} },
                                                            ["Conditions"] = new JSchema { Type = JSchemaType.Array },
                                                        },
                                                    }
                                                }
                                            },
                                        },
                                    }
                                },
                            },
                            ["Default"] = new JSchema { Type = JSchemaType.Boolean | JSchemaType.Null, Default=false },
                        }
        };
    }

    /// <summary>
    /// An empty schema places no constraint, so any result passes.
    /// </summary>
    public JSchema GetResultSchema(string commandName)
    {
        return new JSchema { };
    }
}

/// <summary>
/// Updates a single EnvironmentValue.
/// </summary>
[SalCommandName("EnvironmentValues.Update")]
public class EnvironmentValueUpdateCommandHandler : BaseModelValidation, ICommonCommandHandler2
{
    private readonly ICRUDServiceManager _manager;
    private readonly ISalClient _salClient;

    public EnvironmentValueUpdateCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, EnvironmentValueConfig.Value)
    {
        _manager = manager;
        _salClient = salClient;
    }

    public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
    {
        try
        {
            if (!await ValidateCommand("Update", command, commandContext)) return;

            var service = _manager.GetService("EnvironmentValue") ??
                throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель 'EnvironmentValue' не загружена в рантайме", null, null);

            var model = await service.ExecuteAsync("Update", command);
            await _salClient.PublishResultAsync(model, "Success", commandContext);
        }
        catch (Exception ex)
        {
            var error = SalError.ToDto(ex, "Fatal");
            await _salClient.PublishResultAsync(error, commandContext);
        }
    }

    /// <summary>
    /// The Model schema comes from the model config with isUpdate set to true, so it follows the
    /// field definitions in _config.
    /// </summary>
    public JSchema GetCommandSchema(string commandName)
    {
        return new JSchema
        {
            Type = JSchemaType.Object,
            Properties = {
                            ["Model"] = SyntaxHelper.GetJSchema(_config, isUpdate: true),
                        }
        };
    }

    public JSchema GetResultSchema(string commandName)
    {
        return new JSchema { };
    }
}

/// <summary>
/// Updates several EnvironmentValues with one command, and publishes whatever the service returns
/// for the whole list.
/// </summary>
[SalCommandName("EnvironmentValues.UpdateList")]
public class EnvironmentValueUpdateListCommandHandler : BaseModelValidation, ICommonCommandHandler2
{
    private readonly ICRUDServiceManager _manager;
    private readonly ISalClient _salClient;

    public EnvironmentValueUpdateListCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, EnvironmentValueConfig.Value)
    {
        _manager = manager;
        _salClient = salClient;
    }

    public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
    {
        try
        {
            if (!await ValidateCommand("UpdateList", command, commandContext)) return;

            var service = _manager.GetService("EnvironmentValue") ??
                throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель 'EnvironmentValue' не загружена в рантайме", null, null);

            var model = await service.ExecuteAsync("UpdateList", command);
            await _salClient.PublishResultAsync(model, "Success", commandContext);
        }
        catch (Exception ex)
        {
            var error = SalError.ToDto(ex, "Fatal");
            await _salClient.PublishResultAsync(error, commandContext);
        }
    }

    /// <summary>
    /// Models is an array whose items each use the same update schema as the single Update command.
    /// </summary>
    public JSchema GetCommandSchema(string commandName)
    {
        return new JSchema
        {
            Type = JSchemaType.Object,
            Properties = {
                        ["Models"] = new JSchema {
                            Type = JSchemaType.Array,
                            Items = {
                                SyntaxHelper.GetJSchema(_config, isUpdate: true)
                            }
                        },
                    }
        };
    }

    public JSchema GetResultSchema(string commandName)
    {
        return new JSchema { };
    }
}

/// <summary>
/// Returns the EnvironmentValue model configuration held by the runtime service.
/// </summary>
[SalCommandName("EnvironmentValues.Config")]
public class EnvironmentValueConfigCommandHandler : BaseModelValidation, ICommonCommandHandler2
{
    private readonly ICRUDServiceManager _manager;
    private readonly ISalClient _salClient;

    public EnvironmentValueConfigCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, EnvironmentValueConfig.Value)
    {
        _manager = manager;
        _salClient = salClient;
    }

    public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
    {
        try
        {
            if (!await ValidateCommand("Config", command, commandContext)) return;

            var service = _manager.GetService("EnvironmentValue") ??
                throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель 'EnvironmentValue' не загружена в рантайме", null, null);

            // The published value is what the service returns for "Config", not the static
            // EnvironmentValueConfig.Value.
            var modelConfig = await service.ExecuteAsync("Config", command);
            await _salClient.PublishResultAsync(modelConfig, "Success", commandContext);
        }
        catch (Exception ex)
        {
            var error = SalError.ToDto(ex, "Fatal");
            await _salClient.PublishResultAsync(error, commandContext);
        }
    }
    
    /// <summary>
    /// An object schema with no declared properties, so any object is accepted as the command.
    /// </summary>
    public JSchema GetCommandSchema(string commandName)
    {
        return new JSchema
        {
            Type = JSchemaType.Object,
        };
    }

    public JSchema GetResultSchema(string commandName)
    {
        return new JSchema { };
    }
}
