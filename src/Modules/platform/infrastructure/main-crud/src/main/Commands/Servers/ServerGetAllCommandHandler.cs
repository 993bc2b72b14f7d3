/*
 * Handles the "Servers.GetAll" command by validating the JSON, running the "GetAll" operation on
 * the CRUD service registered as "Server", and publishing its result as "Success". Any exception
 * thrown inside the try block is published as a "Fatal" error DTO. That includes a failed
 * validation call, a missing service or a failed publish.
 */
namespace CRUD.Server;

using CRUD.ProcessHandler.Implementations;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;

[SalCommandName("Servers.GetAll")]
public class ServerGetAllCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
{
    private readonly ICRUDServiceManager _manager;
    private readonly ISalClient _salClient;

    public ServerGetAllCommandHandler(
        ICRUDServiceManager manager,
        ISalClient salClient) : base(salClient, ServerConfig.Value)
    {
        _manager = manager;
        _salClient = salClient;
    }

    public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
    {
        try
        {
            // A false validation result skips execution, and nothing is published from this
            // method.
            if (await ValidateCommand("GetAll", command, commandContext))
            {
                var queryFilter = await (_manager.GetService("Server")
                    ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Server' не загружена в рантайме"))
                    .ExecuteAsync("GetAll", command);
                await _salClient.PublishResultAsync(queryFilter, "Success", commandContext);
            }
        }
        catch (Exception ex)
        {
            // If the success publish above throws, control also lands here and a second publish
            // carries the error. An exception from this publish escapes Handle.
            await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
        }
    }

    public JSchema GetCommandSchema(string commandName)
    {
        // Limit may be an integer or null. The Default of 1000 is only a schema annotation, and
        // validation does not insert it into a command that omits Limit.
        return new JSchema
        {
            Type = JSchemaType.Object,
            Properties =
            {
                ["Limit"] = new JSchema
                {
                    Type = JSchemaType.Null | JSchemaType.Integer,
                    Default = 1000,
                },
            },
        };
    }

    public JSchema GetResultSchema(string commandName)
    {
        // Left empty, so no result shape is described or enforced.
        return new JSchema
        {
        };
    }
}
