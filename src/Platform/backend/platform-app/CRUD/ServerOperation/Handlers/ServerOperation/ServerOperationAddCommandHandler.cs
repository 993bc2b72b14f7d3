/*
 * Handles the "ServerOperations.Add" command. It validates the incoming JSON for the "Add" action,
 * looks up the "ServerOperation" CRUD service from the manager, runs that service's "Add" action,
 * and publishes the returned object with status "Success" on the command's context. Any exception
 * raised in these steps is caught and published as an error DTO instead of propagating. This
 * includes the "ModelNotLoaded" error thrown when the manager has no such service.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.CRUD.Core.Syntax.Common;
using SAL.Infrastructure;
using System;
using System.Threading.Tasks;

namespace CRUD.ServerOperation
{
    [SalCommandName("ServerOperations.Add")]
    public class ServerOperationAddCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandHandler2, ICommandSchemeCreator
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public ServerOperationAddCommandHandler(ICRUDServiceManager manager, ISalClient salClient) :
            base(salClient, ServerOperationConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // If validation fails, the handler returns at once: the model is never called and
                // nothing is published from this method.
                if (!await ValidateCommand("Add", command, commandContext))
                    return;

                var model = _manager.GetService("ServerOperation") ?? throw SalError.CreateException(
                                "ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
                var result = await model.ExecuteAsync("Add", command);

                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex), commandContext);
            }
        }

        public JSchema GetCommandSchema(string commandName)
        {
            // _config is set by the base constructor from ServerOperationConfig.Value, so Add is
            // described by the model's single-entity schema.
            return SyntaxHelper.GetJSchema(_config);
        }

        public JSchema GetResultSchema(string commandName)
        {
            // An empty schema puts no constraint on the published result.
            return new JSchema();
        }
    }
}
