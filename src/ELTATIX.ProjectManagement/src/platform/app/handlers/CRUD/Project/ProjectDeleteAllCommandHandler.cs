/*
 * Handles the Projects.DeleteAll command. ValidateCommand runs first against the Project
 * configuration. The Project CRUD service from the manager then executes DeleteAll, and the empty
 * JObject it returns is published with the Success status. Any exception, including a missing
 * service, is caught and published as an error DTO. The input schema accepts any object, since the
 * action reads nothing from the command.
 */
using Newtonsoft.Json.Linq;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Conditions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.CRUD.Core.Syntax.Common;
using SAL.Infrastructure;

namespace CRUD.Project;

/// <summary>
/// Обработчик Projects.DeleteAll
/// </summary>

[SalCommandName("Projects.DeleteAll")]
public class ProjectDeleteAllCommandHandler : BaseModelValidation, ICommonCommandHandler2
{
    private readonly ICRUDServiceManager _manager;
    private readonly ISalClient _salClient;

    public ProjectDeleteAllCommandHandler(
        ICRUDServiceManager manager,
        ISalClient salClient)
        : base(salClient, ProjectConfig.Value)
    {
        _manager = manager;
        _salClient = salClient;
    }

    /// <summary>
    /// Обработчик команды
    /// </summary>
    public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
    {
        try
        {
            // A false result from validation ends the handler without a publish from this method.
            if (!await ValidateCommand("DeleteAll", command, commandContext))
                return;

            // A null service becomes a thrown ModelNotLoaded error, which the catch converts into
            // a published error DTO.
            var service = _manager.GetService("Project") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Project' не загружена в рантайме");

            var result = await service.ExecuteAsync("DeleteAll", command);
            await _salClient.PublishResultAsync(result, "Success", commandContext);
        }
        catch (Exception ex)
        {
            await _salClient.PublishResultAsync(SalError.ToDto(ex), commandContext);
        }
    }

    /// <summary>
    /// Возвращает схему входящей команды
    /// </summary>
    /// <returns>JSON-схема входящей команды</returns>
    public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
    {
        // Only the type is fixed to object, with no properties declared, so {} and objects with
        // extra keys both match.
        return new Newtonsoft.Json.Schema.JSchema
        {
            Type = Newtonsoft.Json.Schema.JSchemaType.Object
        };
    }

    /// <summary>
    /// Возвращает схему исходящего результата
    /// </summary>
    /// <returns>JSON-схема результата команды</returns>
    public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
    {
        // An empty schema accepts any result, including the empty object published on success.
        return new Newtonsoft.Json.Schema.JSchema();
    }
}
