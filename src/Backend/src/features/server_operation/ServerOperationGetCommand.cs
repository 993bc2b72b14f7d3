/*
 * Handles ServerOperations.Get. The command is validated, then the ServerOperation CRUD service is
 * fetched from the manager and runs its Get operation on the command as received. Its result is
 * published as Success. Any exception along the way, including a service that is not loaded, is
 * published as a Fatal error DTO.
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
    /// Обработчик команды получения записи по идентификатору.
    /// </summary>
    [SalCommandName("ServerOperations.Get")]
    public class ServerOperationGetCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        /// <summary>
        /// The client serves two roles: the base validator receives it with
        /// ServerOperationConfig.Value, and this class uses it to publish results.
        /// </summary>
        public ServerOperationGetCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, _sourceUrl: ServerOperationConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Выполняет команду получения записи модели по идентификатору.
        /// </summary>
        /// <param name="command">Параметры команды (Id).</param>
        /// <param name="commandContext">Контекст команды.</param>
        /// <param name="executingContext">Контекст выполнения.</param>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // A false validation result skips the lookup and the publish below.
                if (await ValidateCommand("Get", command, commandContext))
                {
                    var service = _manager.GetService("ServerOperation") ??
                        throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
                    var result = await service.ExecuteAsync("Get", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (System.Exception ex)
            {
                // Sitting outside the try, an exception from this error publish leaves Handle.
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Id, when present, must be an integer. For example, {"Id": 42} fits, while {"Id": "42"}
        /// and {"Id": 4.2} do not. Id is not listed as required, so {} also fits.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    ["Id"] = new JSchema { Type = JSchemaType.Integer }
                }
            };
        }
        public JSchema GetResultSchema(string commandName) => new JSchema();
    }
}
