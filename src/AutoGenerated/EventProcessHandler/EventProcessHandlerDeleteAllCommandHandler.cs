/*
 * Exposes the public command EventProcessHandlers.DeleteAll and passes the command on to the
 * EventProcessHandler CRUD executor under the action DeleteAll, returning whatever JSON the
 * executor produces.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Models.EventProcessHandler;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using System.Threading.Tasks;
using CRUD.Core.Syntax.Common;

namespace CRUD.Models.EventProcessHandler;

[Command("EventProcessHandlers.DeleteAll", Exposure.Public)]
public class EventProcessHandlerDeleteAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;



    public EventProcessHandlerDeleteAllCommandHandler(ICRUDServiceManager manager) : base(EventProcessHandlerConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // The executor is resolved per call, and a null from the manager means the model is not
        // loaded, so the request fails with ModelNotLoaded instead of reaching any repository.
        var executor = _manager.GetService("EventProcessHandler") ?? throw new SALCommandException(
        	"ModelNotLoaded",
        	"CRUD-модель 'EventProcessHandler' не загружена в рантайме");

        return await executor.ExecuteAsync("DeleteAll", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        return CommandSchemas.Of(_config, "DeleteAll");
    }

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}
