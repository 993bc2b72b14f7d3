/*
 * Processes ProjectLayers.GetList: the command is validated for the GetList operation, handed
 * as-is to the ProjectLayer CRUD service, and the service's result is published as Success. Its
 * schema matches the DeleteList one, an Ids array of integers, but a different service operation
 * runs. Any exception, including the manager having no ProjectLayer service, becomes an error DTO
 * published on the same command context.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;
using System;
using System.Threading.Tasks;

namespace CRUD.ProjectLayer
{
    [SalCommandName("ProjectLayers.GetList")]
    public class ProjectLayerGetListCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public ProjectLayerGetListCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, ProjectLayerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("GetList", command, commandContext))
                {
                    // The service is fetched from the manager on every call rather than stored at
                    // construction.
                    var service = _manager.GetService("ProjectLayer")
                        ?? throw SalError.CreateException("ModelNotLoaded",
                            "CRUD-модель 'ProjectLayer' не загружена в рантайме");
                    var data = await service.ExecuteAsync("GetList", command);
                    await _salClient.PublishResultAsync(data, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex), commandContext);
            }
        }

        public JSchema GetCommandSchema(string commandName)
        {
            // Ids is not listed as required, and an empty array also satisfies the schema.
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    ["Ids"] = new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Integer } } }
                }
            };
        }

        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema();
        }
    }
}
