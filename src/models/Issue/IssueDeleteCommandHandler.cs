using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.Issue;

/// <summary>
/// Raw-обработчик команды Delete (CRUD).
/// </summary>
[Command("Issues.Delete", Exposure.Global)]
public class IssueDeleteCommandHandler(ICRUDServiceManager manager) : BaseModelValidation(IssueConfig.Value), IRawCommandHandler, ICommandSchemaProvider
{
    /// <inheritdoc/>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context) => await (manager.GetService("Issue") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Issue' не загружена в рантайме")).ExecuteAsync("Delete", command);

    /// <inheritdoc/>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Delete");

    /// <inheritdoc/>
    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}
