/*
 * Forwards the raw JSON command to the runtime service registered as SchedulerAttempt and runs its
 * QueryFilter operation on the payload as received. The command schema is built from the inherited
 * model configuration.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.SchedulerAttempt;

[Command("SchedulerAttempts.QueryFilter", Exposure.INNER)]
public class SchedulerAttemptQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public SchedulerAttemptQueryFilterCommandHandler(ICRUDServiceManager manager) : base(SchedulerAttemptConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // The service is looked up on every call, so a model that is not loaded fails here with
        // ModelNotLoaded. commandName and context are not used.
        return await (_manager.GetService("SchedulerAttempt") ??
                      throw new SALCommandException("ModelNotLoaded",
                          "CRUD-модель 'SchedulerAttempt' не загружена в рантайме"))
            .ExecuteAsync("QueryFilter", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        // The schema is built from the inherited _config for the operation name that Handle
        // executes.
        return CommandSchemas.Of(_config, "QueryFilter");
    }

    public PropertyConfig[] GetResultSchema(string commandName)
    {
        // Null result: no result schema is declared for this command.
        return null;
    }
}
