/*
 * Handles "Projects.Get" for a single Project. The command is validated as "Get", the CRUD service
 * registered as "Project" executes "Get" on the same JSON, and the result is published with status
 * "Success". Any exception raised while doing this, such as the service not being loaded, is
 * converted by SalError.ToDto at level "Fatal" and published in place of the result.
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

    [SalCommandName("Projects.Get")]
    public class ProjectGetCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public ProjectGetCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, ProjectConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // If validation fails, Handle returns without publishing anything from this
                // method.
                if (!await ValidateCommand("Get", command, commandContext))
                    return;

                var service = _manager.GetService("Project")
                    ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Project' не загружена в рантайме");

                var commandResult = await service.ExecuteAsync("Get", command);
                await _salClient.PublishResultAsync(commandResult, "Success", commandContext);
            }
            catch (System.Exception ex)
            {
                var dto = SalError.ToDto(ex, "Fatal");
                // Errors are published through the same context, so the caller still gets a reply
                // for this command.
                await _salClient.PublishResultAsync(dto, commandContext);
            }
        }

        /// <summary>
        /// The schema describes a single integer Id, for example {"Id":42}. Id is not listed as
        /// required, and commandName is ignored.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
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
            // The empty result schema constrains nothing.
            return new JSchema();
        }
    }
}
