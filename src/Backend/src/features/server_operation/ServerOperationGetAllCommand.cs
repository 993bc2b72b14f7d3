/*
 * Handles ServerOperations.GetAll. It validates the command, fetches the ServerOperation CRUD
 * service and runs its GetAll operation with the command passed through unchanged. The result is
 * published as Success. Any exception raised while validating, looking up, executing or publishing
 * that success is published as a Fatal error DTO.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.API;
using SAL.Infrastructure;
using System.Threading.Tasks;

namespace CRUD.ServerOperation
{
    /// <summary>
    /// Обработчик команды получения всех записей.
    /// </summary>
    [SalCommandName("ServerOperations.GetAll")]
    public class ServerOperationGetAllCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        /// <summary>
        /// The client is shared with the base validator, which also receives
        /// ServerOperationConfig.Value, and is kept here for publishing.
        /// </summary>
        public ServerOperationGetAllCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, _sourceUrl: ServerOperationConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Выполняет команду получения всех записей модели.
        /// </summary>
        /// <param name="command">Параметры команды (Limit).</param>
        /// <param name="commandContext">Контекст команды.</param>
        /// <param name="executingContext">Контекст выполнения.</param>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // When validation fails, the method returns without touching the service.
                if (await ValidateCommand("GetAll", command, commandContext))
                {
                    // A missing service throws ModelNotLoaded here, and the catch publishes it
                    // instead of letting it escape.
                    var service = _manager.GetService("ServerOperation") ??
                        throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
                    var result = await service.ExecuteAsync("GetAll", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (System.Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Limit may be an integer or null. So {"Limit": 500}, {"Limit": null} and an empty object
        /// all fit, while {"Limit": 2.5} does not. The 1000 is only a declared default in the
        /// schema; nothing in this method writes it into the command.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    ["Limit"] = new JSchema { Type = JSchemaType.Integer | JSchemaType.Null, Default = 1000 }
                }
            };
        }
        public JSchema GetResultSchema(string commandName) => new JSchema();
    }
}
