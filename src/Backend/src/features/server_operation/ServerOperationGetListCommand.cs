/*
 * Handles ServerOperations.GetList. The command is validated and then passed unchanged to the
 * GetList operation of the ServerOperation CRUD service, which is looked up by name. The result is
 * published as Success. A missing service or any other exception thrown inside the try is
 * published as a Fatal error DTO instead.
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
    /// Обработчик команды получения списка записей по идентификаторам.
    /// </summary>
    [SalCommandName("ServerOperations.GetList")]
    public class ServerOperationGetListCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        /// <summary>
        /// Both dependencies are kept in fields; the client also goes to the base class with
        /// ServerOperationConfig.Value as its source URL.
        /// </summary>
        public ServerOperationGetListCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, _sourceUrl: ServerOperationConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Выполняет команду получения записей модели по списку идентификаторов.
        /// </summary>
        /// <param name="command">Параметры команды (Ids).</param>
        /// <param name="commandContext">Контекст команды.</param>
        /// <param name="executingContext">Контекст выполнения.</param>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // On false nothing further happens in this method.
                if (await ValidateCommand("GetList", command, commandContext))
                {
                    // A null lookup is turned into ModelNotLoaded, which flows to the catch below.
                    var service = _manager.GetService("ServerOperation") ??
                        throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'ServerOperation' не загружена в рантайме");
                    var result = await service.ExecuteAsync("GetList", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (System.Exception ex)
            {
                // This call is outside the try, so if publishing the error throws, the exception
                // escapes Handle.
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Every element of Ids must be an integer. For example, [5, 9] and [] fit, while [5, null]
        /// and ["5"] do not. Ids itself is optional here, and other properties are not rejected.
        /// </summary>
        public JSchema GetCommandSchema(string commandName)
        {
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties =
                {
                    ["Ids"] = new JSchema { Type = JSchemaType.Array, Items = { new JSchema { Type = JSchemaType.Integer } } }
                }
            };
        }
        public JSchema GetResultSchema(string commandName) => new JSchema();
    }
}
