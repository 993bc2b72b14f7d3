/*
 * Handles ServerProjects.Delete. The command is validated under the "Delete" operation and then
 * passed unchanged to the "ServerProject" model service, whose result is published as Success.
 * Failures anywhere in that path are published as Fatal errors instead. The command schema
 * describes one optional integer Id, and the result schema sets no constraints.
 */
using SAL.Infrastructure;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.CRUD.Core.Implementations.Validation;

namespace CRUD.ServerProject
{
    /// <summary>
    /// SAL-команда ServerProjects.Delete для CRUD-модели ServerProject
    /// </summary>
    [SalCommandName("ServerProjects.Delete")]
    public class ServerProjectDeleteCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        /// <summary>
        /// Passes the SAL client and ServerProjectConfig.Value to the base class and also keeps the
        /// client for publishing results.
        /// </summary>
        public ServerProjectDeleteCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, ServerProjectConfig.Value) 
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // Validation runs before the service lookup, so a rejected command never reaches
                // the model.
                if (!await ValidateCommand("Delete", command, commandContext)) return;
                var modelService = _manager.GetService("ServerProject") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
                var result = await modelService.ExecuteAsync("Delete", command);
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception ex)
            {
                // Turns the exception, including the ModelNotLoaded one thrown above, into an
                // error DTO tagged Fatal.
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal", null), commandContext);
            }
        }

        public JSchema GetCommandSchema(string commandName)
        {
            // Id is not listed as required, so {"Id": 42} and {} both satisfy this schema, while
            // {"Id": "42"} fails the integer type.
            return new JSchema
            {
                
                Type = JSchemaType.Object,
                Properties =
                {
                    ["Id"] = new JSchema { Type = JSchemaType.Integer },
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
