/*
 * Handles "Projects.GetAll" with the same steps as the other Project handlers. It validates the
 * command as "GetAll", asks the CRUD service registered as "Project" to run "GetAll" on the
 * unchanged JSON, and publishes the result as "Success". Any exception inside the try block,
 * including a missing service, is published as a "Fatal" error DTO.
 */
namespace CRUD.Project
{
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Schema;
    using SAL.API;
    using SAL.CRUD.Core.Definitions;
    using SAL.CRUD.Core.Implementations.Validation;
    using SAL.Infrastructure;
    using System.Threading.Tasks;

    [SalCommandName("Projects.GetAll")]
    public class ProjectGetAllCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public ProjectGetAllCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, ProjectConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // A false result ends the call here, and this method publishes no reply.
                if (!await ValidateCommand("GetAll", command, commandContext))
                    return;

                var service = _manager.GetService("Project")
                    ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Project' не загружена в рантайме");

                // The command is forwarded as received, so the schema default of Limit is not
                // inserted at this point.
                var commandResult = await service.ExecuteAsync("GetAll", command);
                await _salClient.PublishResultAsync(commandResult, "Success", commandContext);
            }
            catch (System.Exception ex)
            {
                var dto = SalError.ToDto(ex, "Fatal");
                await _salClient.PublishResultAsync(dto, commandContext);
            }
        }

        /// <summary>
        /// commandName is ignored. Limit may be an integer or null and is not required, and 1000 is
        /// only the default recorded in the schema.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    ["Limit"] = new JSchema { Type = JSchemaType.Integer | JSchemaType.Null, Default = 1000 }
                }
            };
        }

        public JSchema GetResultSchema(string commandName)
        {
            // The result schema is empty and accepts any JSON value.
            return new JSchema();
        }
    }
}
