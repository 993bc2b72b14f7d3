/*
 * Handles ProjectLayers.DeleteAll. After validation under the DeleteAll name, it runs DeleteAll on
 * the ProjectLayer service found through the manager and publishes the reply as Success. Any
 * exception is published as a Fatal error DTO instead of propagating.
 */
using CRUD.ProjectLayer;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Conditions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.CRUD.Core.Syntax.Common;


namespace CRUD.ProjectLayer
{
    [SAL.Infrastructure.SalCommandName("ProjectLayers.DeleteAll")]
    public class ProjectLayerDeleteAllCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public ProjectLayerDeleteAllCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient,
            ProjectLayerConfig.Value)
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

                    var service = _manager.GetService("ProjectLayer") ?? throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель 'ProjectLayer' не загружена в рантайме", null, null);
                    // The command is forwarded as is, although the ProjectLayer executor's
                    // DeleteAll ignores it, calls the repository with no filter and replies with
                    // an empty object.
                    var result = await service.ExecuteAsync("DeleteAll", command);

                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal", null), commandContext);
            }
        }

        public JSchema GetCommandSchema(string commandName)
        {
            // A bare object schema with no properties, since DeleteAll needs no arguments.
            return new JSchema()
            {
                Type = JSchemaType.Object
            }
            ;
        }

        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema()
            {

            };
        }
    }
}
