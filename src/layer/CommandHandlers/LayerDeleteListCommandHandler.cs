/*
 * Handles the "Layers.DeleteList" command. It validates the incoming JSON, passes it unchanged to
 * the service registered under "Layer" as the "DeleteList" operation, and publishes that service's
 * result, or any thrown error as an error DTO, through the SAL client in the same command context.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;

namespace CRUD.Layer
{
    [SalCommandName("Layers.DeleteList")]
    public class LayerDeleteListCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
        : BaseModelValidation(salClient, LayerConfig.Value), ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager = manager;
        private readonly ISalClient _salClient = salClient;

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // When validation returns false, no service is called and this handler publishes
                // nothing.
                if (await ValidateCommand("DeleteList", command, commandContext))
                {
                    // If the "Layer" service is missing, the throw happens inside the try block,
                    // so the caller receives a published "ModelNotLoaded" error.
                    var cmd = _manager.GetService("Layer")
                              ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме");

                    var result = await cmd.ExecuteAsync("DeleteList", command);

                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception e)
            {
                // Errors from validation, execution or the success publish all end up here. An
                // exception thrown by this publish leaves Handle.
                await _salClient.PublishResultAsync(SalError.ToDto(e), commandContext);
            }
        }


        public JSchema GetCommandSchema(string commandName)
        {
            // Ids is an array of integers but is not required, and this same schema is returned
            // whatever commandName is.
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    ["Ids"] = new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Integer } } },
                }
            };
        }


        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }
}
