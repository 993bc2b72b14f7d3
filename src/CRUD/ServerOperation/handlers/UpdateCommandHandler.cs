/*
 * Handles ServerOperations.Update. The base class validates the command, which is then passed
 * unchanged to the ServerOperation service's Update operation, and the result is published as
 * Success. Any exception becomes a Fatal error DTO on the same context. The command schema is an
 * object whose Model property takes the schema built from the model configuration.
 */
namespace CRUD.ServerOperation
{  
    using System;
    using System.Threading.Tasks;
    using SAL.Infrastructure;  
    using SAL.CRUD.Core.Definitions;
    using SAL.CRUD.Core.Implementations.Validation;
    using SAL.API;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Schema;

    [SalCommandName("ServerOperations.Update")]
    public class ServerOperationUpdateCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public ServerOperationUpdateCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, ServerOperationConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                var validationResult = await ValidateCommand("Update", command, commandContext);
                if (validationResult)
                {
                    // A null result from GetService becomes a ModelNotLoaded error, so the catch
                    // publishes it like any other failure.
                    var service = _manager.GetService("ServerOperation") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель \u0027ServerOperation\u0027 не загружена в рантайме");
                    var results = await service.ExecuteAsync("Update", command);
                    await _salClient.PublishResultAsync(results, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, stage: "Fatal"), commandContext);
            }
        }

        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties = { ["Model"] = SAL.CRUD.Core.Syntax.Common.SyntaxHelper.GetJSchema(_config, true) }
            };
        }

        public JSchema GetResultSchema(string commandName)
        {
            // The empty result schema accepts any result.
            return new JSchema();
        }
    }
}
