/*
 * Handles the "Events.UpdateList" command, the bulk form of the update: it validates the command,
 * runs the "UpdateList" operation of the CRUD service registered as "Event", and publishes the
 * result as "Success". Any exception inside Handle, including a missing service, is converted by
 * SalError.ToDto with "Fatal" and published in place of a result. Its command schema differs from
 * the single update only in expecting an array of models rather than one model.
 */
using System;
using System.Threading.Tasks;
using SAL.CRUD.Core;
using SAL.CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using SAL.API;
using SAL.Infrastructure;
using SAL.CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Schema;
using SAL.CRUD.Core.Syntax.Common;

namespace CRUD.Event
{
    [SalCommandName("Events.UpdateList")]
    public class EventUpdateListCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public EventUpdateListCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, EventConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // If this returns false, nothing below runs and no result is published from this
                // method.
                var validModel = await ValidateCommand("UpdateList", command, commandContext);

                if (validModel)
                {
                    var crudService = _manager.GetService("Event") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме");
            var result = await crudService.ExecuteAsync("UpdateList", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                var errorSchema = SalError.ToDto(ex, "Fatal");
                await _salClient.PublishResultAsync(errorSchema, commandContext);
            }
        }

        public JSchema GetCommandSchema(string commandName)
        {
            // The schema expects a "Models" array whose items all share the schema that GetJSchema
            // builds from _config, so a command like {"Models": [{...}, {...}]} has each element
            // checked the same way a single "Model" would be.
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    ["Models"] = new JSchema 
                    { 
                        Type = JSchemaType.Array, 
                        Items = { SyntaxHelper.GetJSchema(_config, true) } 
                    }
                }
            };
        }

        public JSchema GetResultSchema(string commandName)
        {
            // An empty schema places no constraint on the result.
            return new JSchema();
        }
    }
}
