/*
 * Handles the "Layers.GetAll" command. It validates the command JSON, runs the "GetAll" operation
 * on the service registered under "Layer" with that same JSON, and publishes either the result
 * with status "Success" or the caught exception converted to an error DTO.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;

namespace CRUD.Layer
{
    [SalCommandName("Layers.GetAll")]
    public class LayerGetAllCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
        : BaseModelValidation(salClient, LayerConfig.Value), ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager = manager;
        private readonly ISalClient _salClient = salClient;

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // A false validation result skips execution, and this method publishes nothing for
                // the command.
                if (await ValidateCommand("GetAll", command, commandContext))
                {
                    // When the "Layer" model is not loaded, the throw is caught below and
                    // published as a "ModelNotLoaded" error.
                    var cmd = _manager.GetService("Layer")
                              ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме");

                    var result = await cmd.ExecuteAsync("GetAll", command);

                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception e)
            {
                // This catch also covers a failure of the success publish. An exception raised
                // here is not caught.
                await _salClient.PublishResultAsync(SalError.ToDto(e), commandContext);
            }
        }


        public JSchema GetCommandSchema(string commandName)
        {
            // Limit may be an integer or null. 1000 is only the default the schema advertises.
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    ["Limit"] = new JSchema { Type = JSchemaType.Integer | JSchemaType.Null, Default = 1000 },
                }
            };
        }


        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }
}
