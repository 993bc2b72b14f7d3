/*
 * Routes MailLogs.Update to the Update action of the MailLog CRUD service, passing the JSON
 * command through untouched and returning the service's reply.
 */
namespace CRUD.Models.MailLog;

using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

[Command("MailLogs.Update")]
public class MailLogUpdateCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public MailLogUpdateCommandHandler(ICRUDServiceManager manager) : base(MailLogConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("MailLog")
            ?? throw new SALCommandException(
                "ModelNotLoaded",
                "CRUD-модель 'MailLog' не загружена в рантайме");
        return await service.ExecuteAsync("Update", command);
    }

    /// <summary>
    /// The schema key must match the action string in Handle; both are Update, so renaming one
    /// means renaming the other.
    /// </summary>
    public PropertyConfig[] GetCommandSchema(string commandName)
        => CommandSchemas.Of(_config, "Update");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}
