/*
 * Exposes the public command EventProcessHandlers.AddList, which hands the whole command,
 * including its Models array, to the EventProcessHandler executor under the action AddList and
 * returns that executor's JSON reply as is.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Models.EventProcessHandler;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using System.Threading.Tasks;
using SAL.Schema;
using CRUD.Core.Syntax.Common;

namespace CRUD.Models.EventProcessHandler;

[Command("EventProcessHandlers.AddList", Exposure.Public)]
public class EventProcessHandlerAddListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;



    public EventProcessHandlerAddListCommandHandler(ICRUDServiceManager manager) : base(EventProcessHandlerConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var executor = _manager.GetService("EventProcessHandler") ?? throw new SALCommandException(
        	"ModelNotLoaded",
        	"CRUD-модель 'EventProcessHandler' не загружена в рантайме");

        return await executor.ExecuteAsync("AddList", command);
    }

    /// <summary>
    /// The advertised input schema is derived from the same model config passed to the base class,
    /// selected for AddList, and no result schema is offered.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        return CommandSchemas.Of(_config, "AddList");
    }

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}
