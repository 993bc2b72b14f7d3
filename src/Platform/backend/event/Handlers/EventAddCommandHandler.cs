/*
 * Serves the "Events.Add" command. Handle first asks the inherited ValidateCommand to check the
 * payload under the "Add" rules of EventConfig.Value. Only when that returns true does it resolve
 * the service registered as "Event", run its "Add" action and publish the reply with status
 * "Success". When validation returns false, Handle publishes nothing itself. Any exception on the
 * way is published as a "Fatal" error DTO to the same command context.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.CRUD.Core.Syntax.Common;
using SAL.Infrastructure;
using System;
using System.Threading.Tasks;

namespace CRUD.Event
{
    [SalCommandName("Events.Add")]
    public class EventAddCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public EventAddCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, EventConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("Add", command, commandContext))
                {
                    // A null service lookup is turned into a ModelNotLoaded exception, so it
                    // reaches the catch below instead of failing on a null dereference.
                    JObject result = await (_manager.GetService("Event") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме")).ExecuteAsync("Add", command);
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
            return SyntaxHelper.GetJSchema(_config, false);
        }

        public JSchema GetResultSchema(string commandName)
        {
            // The result schema is an empty JSchema, so it declares no constraints on the reply.
            return new JSchema();
        }
    }
}
