/*
 * Handles the ServerProjects.Config command. It validates the command against
 * ServerProjectConfig.Value, finds the runtime "ServerProject" CRUD service, runs its "Config"
 * operation and publishes the result as Success. Any exception on that path is published as a
 * Fatal error result instead.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;

namespace CRUD.ServerProject
{
    /// <summary>
    /// The attribute binds this handler to the command name "ServerProjects.Config".
    /// </summary>
    [SalCommandName("ServerProjects.Config")]
    public class ServerProjectConfigCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public ServerProjectConfigCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, ServerProjectConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // When validation fails, this method returns without publishing anything itself.
                if (!await ValidateCommand("Config", command, commandContext))
                    return;
                // If the manager yields null, this throws a ModelNotLoaded error, which the catch
                // below publishes.
                var service = await _manager.GetService("ServerProject") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
                var result = await service.ExecuteAsync("Config", command);
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception ex)
            {
                // Failures from validation, lookup, execution or the Success publish all end here
                // as a Fatal DTO.
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Accepts any JSON object, because Config takes no parameters.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema()
            {
                Type = JSchemaType.Object
            };
        }

        /// <summary>
        /// An empty schema, which places no constraints on the result.
        /// </summary>
        public JSchema GetResultSchema(string commandName)
        {
            return new JSchema() { 
                
            };
        }
    }
}
