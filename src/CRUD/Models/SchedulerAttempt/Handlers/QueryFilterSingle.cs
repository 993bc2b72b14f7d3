/*
 * Sends the JSON command, without changes, to the SchedulerAttempt service that the manager
 * resolves, and runs its QueryFilterSingle operation. The command schema comes from the model
 * configuration passed to the base constructor, keyed by that same operation name.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.SchedulerAttempt;

[Command("SchedulerAttempts.QueryFilterSingle", Exposure.INNER)]
public class SchedulerAttemptQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public SchedulerAttemptQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(SchedulerAttemptConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // Resolution happens on each call. A null service raises ModelNotLoaded instead of a null
        // dereference. commandName and context are not passed on.
        return await (_manager.GetService("SchedulerAttempt") ??
                      throw new SALCommandException("ModelNotLoaded",
                          "CRUD-модель 'SchedulerAttempt' не загружена в рантайме"))
            .ExecuteAsync("QueryFilterSingle", command);
    }

    public PropertyConfig[] GetCommandSchema(string commandName)
    {
        // The operation name must match the one Handle executes, or the schema and the behaviour
        // describe different operations.
        return CommandSchemas.Of(_config, "QueryFilterSingle");
    }

    public PropertyConfig[] GetResultSchema(string commandName)
    {
        // Returns null, so no result schema is declared.
        return null;
    }
}
