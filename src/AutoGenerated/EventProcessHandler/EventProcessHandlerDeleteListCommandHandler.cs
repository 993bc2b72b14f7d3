/*
 * Exposes the public command EventProcessHandlers.DeleteList, handing the command with its Ids
 * array unchanged to the EventProcessHandler executor under the action DeleteList; the commandName
 * and context arguments are ignored.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using CRUD.Models.EventProcessHandler;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using System.Threading.Tasks;

namespace CRUD.Models.EventProcessHandler;

[Command("EventProcessHandlers.DeleteList", Exposure.Public)]
public class EventProcessHandlerDeleteListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;



    public EventProcessHandlerDeleteListCommandHandler(ICRUDServiceManager manager) : base(EventProcessHandlerConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // The executor is looked up again for each request, and a null result aborts the command
        // with ModelNotLoaded.
        var executor = _manager.GetService("EventProcessHandler") ?? throw new SALCommandException(
        	"ModelNotLoaded",
        	"CRUD-модель 'EventProcessHandler' не загружена в рантайме");

        return await executor.ExecuteAsync("DeleteList", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        // The schema comes from the shared model config, filtered for DeleteList.
        return CommandSchemas.Of(_config, "DeleteList");
    }

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}
