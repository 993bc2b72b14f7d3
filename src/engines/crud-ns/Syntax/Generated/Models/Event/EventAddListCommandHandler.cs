/*
 * Exposes the Events.AddList CLI command. Each call looks up the "Event" service and passes the
 * command through unchanged under the action "AddList"; the incoming command name and context are
 * not consulted.
 */
namespace CRUD.Models.Event;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;


[Command("Events.AddList", Exposure.Cli)]
public class EventAddListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public EventAddListCommandHandler(ICRUDServiceManager manager)
        : base(EventConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("Event") ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель 'Event' не загружена в рантайме");
        return await service.ExecuteAsync("AddList", command);
    }

    /// <summary>
    /// The input schema comes from the inherited _config for the "AddList" action. No result schema
    /// is declared, so GetResultSchema returns null.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "AddList");

    public PropertyConfig[] GetResultSchema(string commandName) => null;
}
