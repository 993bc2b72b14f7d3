/*
 * Exposes the Events.Add CLI command. It forwards the raw JSON command to the runtime service
 * registered as "Event" under the fixed action "Add", and reports that action's command schema
 * from the model config.
 */
namespace CRUD.Models.Event;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;


[Command("Events.Add", Exposure.Cli)]
public class EventAddCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public EventAddCommandHandler(ICRUDServiceManager manager)
        : base(EventConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // The service is looked up on every call, so a model that is not loaded fails here with
        // ModelNotLoaded, not at construction.
        var service = _manager.GetService("Event") ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'Event' не загружена в рантайме");
        return await service.ExecuteAsync("Add", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Add");

    public PropertyConfig[] GetResultSchema(string commandName) => null;
}
