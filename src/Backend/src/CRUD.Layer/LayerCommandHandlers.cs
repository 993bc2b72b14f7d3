/*
 * Bus command handlers for Layer add, add-list, delete and delete-all, each tied to a bus name
 * through SalCommandName. Every Handle validates the command through the BaseModelValidation base,
 * fetches the "Layer" CRUD service from the manager, runs the matching executor command and
 * publishes the result with status "Success". Any exception on that path, including a missing
 * service, is caught and published as a "Fatal" error DTO. GetCommandSchema describes the expected
 * input, built from the Layer config held by the base class, while GetResultSchema returns an
 * empty schema.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.CRUD.Core.Definitions;
using SAL.API;
using SAL.Infrastructure;
using SAL.CRUD.Core.Syntax.Common;
using SAL.CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Schema;

namespace CRUD.Layer
{
    /// <summary>
    /// Handles Layers.Add. The same ISalClient goes both to the base class and to the field, so
    /// validation and result publishing use one client.
    /// </summary>
    [SalCommandName("Layers.Add")]
    public class LayerAddCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        /// <summary>
        /// LayerConfig.Value passed here is what the base exposes as _config for schema building.
        /// </summary>
        public LayerAddCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, LayerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // When validation returns false, nothing runs and this method publishes nothing
                // itself.
                if (await ValidateCommand("Add", command, commandContext))
                {
                    // A null service from GetService is turned into a ModelNotLoaded exception,
                    // which lands in the catch below like any other failure.
                    var result = await (_manager.GetService("Layer")
                        ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме"))
                        .ExecuteAsync("Add", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                // The catch covers validation, lookup, execution and the success publish. If this
                // error publish itself throws, the exception leaves Handle.
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        public JSchema? GetCommandSchema(string commandName)
        {
            // commandName is not used. The schema is that of one Layer model built from _config.
            return SyntaxHelper.GetJSchema(_config, printComments: false);
        }

        public JSchema? GetResultSchema(string commandName)
        {
            // An empty JSchema places no constraint on the result.
            return new JSchema();
        }
    }

    /// <summary>
    /// Handles Layers.AddList with the same validate, execute and publish flow as the Add handler.
    /// </summary>
    [SalCommandName("Layers.AddList")]
    public class LayerAddListCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public LayerAddListCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, LayerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("AddList", command, commandContext))
                {
                    var result = await (_manager.GetService("Layer")
                        ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме"))
                        .ExecuteAsync("AddList", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        public JSchema? GetCommandSchema(string commandName)
        {
            // Wraps the single-model schema as the item type of a Models array, which is the shape
            // AddListAsync reads.
            var commandSchema = new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    ["Models"] = new JSchema
                    {
                        Type = JSchemaType.Array,
                        Items =
                        {
                            SyntaxHelper.GetJSchema(_config, printComments: false)!,
                        },
                    },
                },
            };

            return commandSchema;
        }

        public JSchema? GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }

    /// <summary>
    /// Handles Layers.Delete, which removes one row by Id.
    /// </summary>
    [SalCommandName("Layers.Delete")]
    public class LayerDeleteCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public LayerDeleteCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, LayerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("Delete", command, commandContext))
                {
                    var result = await (_manager.GetService("Layer")
                        ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме"))
                        .ExecuteAsync("Delete", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        public JSchema? GetCommandSchema(string commandName)
        {
            // Declares Id as an integer, matching the long read by DeleteAsync. No Required list
            // is set, so the schema alone does not demand Id.
            var commandSchema = new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    ["Id"] = new JSchema
                    {
                        Type = JSchemaType.Integer,
                    },
                },
            };

            return commandSchema;
        }

        public JSchema? GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }

    /// <summary>
    /// Handles Layers.DeleteAll. The executor removes every row, and the command's content is not
    /// read.
    /// </summary>
    [SalCommandName("Layers.DeleteAll")]
    public class LayerDeleteAllCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public LayerDeleteAllCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, LayerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("DeleteAll", command, commandContext))
                {
                    var result = await (_manager.GetService("Layer")
                        ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме"))
                        .ExecuteAsync("DeleteAll", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        public JSchema? GetCommandSchema(string commandName)
        {
            // A bare object schema with no properties, since DeleteAllAsync reads nothing from the
            // command.
            return new JSchema
            {
                Type = JSchemaType.Object,
            };
        }

        public JSchema? GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }
}
