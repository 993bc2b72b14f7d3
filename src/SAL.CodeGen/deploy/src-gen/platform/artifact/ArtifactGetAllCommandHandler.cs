/*
 * Handles the Artifacts.GetAll command. It validates the command against the Artifact config,
 * looks up the runtime CRUD service named "Artifact", runs its GetAll action on the raw command
 * and publishes the result through the SAL client. Any failure, including a missing service, is
 * published as a Fatal error instead of being rethrown.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;

namespace CRUD.Artifact
{
    /// <summary>
    /// Команда Artifacts.GetAll
    /// </summary>
    [SalCommandName("Artifacts.GetAll")]
    public class ArtifactGetAllCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public ArtifactGetAllCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, ArtifactConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // When validation fails, the method returns at once, and this code publishes
                // neither a result nor an error.
                if (await ValidateCommand("GetAll", command, commandContext) == false) return;

                var service = _manager.GetService("Artifact") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Artifact' не загружена в рантайме");
                var res = await service.ExecuteAsync("GetAll", command);
                await _salClient.PublishResultAsync(res, "Success", commandContext);
            }
            catch (Exception ex)
            {
                // The catch covers the ModelNotLoaded exception thrown above as well as errors
                // raised by the service or by the success publish. Each of them is answered with a
                // Fatal error DTO on the same command context.
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    {"Limit", new JSchema(){ Type = JSchemaType.Integer | JSchemaType.Null, Default = 1000}},
                }
            };
        }

        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema
            {

            };
        }

    }
}
