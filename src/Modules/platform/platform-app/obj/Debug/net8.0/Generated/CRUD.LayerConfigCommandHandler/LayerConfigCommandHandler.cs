using System;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using SAL.API;
using SAL;
using SAL.CRUD.Core;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using ELTATIX.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json.Linq;
using SAL.CRUD.Core.Syntax.Common;
using CRUD.Layer;
namespace CRUD.Layer
{
    /// <summary>
    /// Обработчик команды: Получить конфигурацию модели
    /// </summary>
    [SAL.Infrastructure.SalCommandName("Layers.Config")]
    public class LayerConfigCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;
        /// <summary>
        /// Конструктор обработчика команды
        /// </summary>
        /// <param name="manager">Менеджер сервисов</param>
        /// <param name="salClient">SAL-клиент (может использоваться для публикации событий/ответов)</param>
        public LayerConfigCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, LayerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }
        /// <summary>
        /// Обработка команды: Получить конфигурацию модели
        /// </summary>
        /// <param name="command">Входная команда</param>
        /// <param name="commandContext">Контекст команды</param>
        /// <param name="executingContext">Контекст выполнения</param>
        /// <returns>Задача выполнения</returns>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            // Any exception in this block, including a model that is not loaded, becomes a Fatal
            // error result and is published. Handle therefore does not throw to its caller.
            try
            {
                var validate = await ValidateCommand("Config", command, commandContext);
                if (!validate)
                {
                    // When validation fails, nothing more is published here and the CRUD service
                    // is never reached.
                    return;
                }
                // The service is looked up on every call, not cached, so a model loaded after
                // construction is still found.
                var crudService = _manager.GetService("Layer") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме");
                var result = await crudService.ExecuteAsync("Config", command);
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception e)
            {
                var err = SalError.ToDto(e, "Fatal");
                await _salClient.PublishResultAsync(err, commandContext);
            }
        }
        /// <summary>
        /// Получить JSON-схему команды получения конфигурации модели
        /// </summary>
        /// <param name="commandName">Имя SAL-команды для построения схемы</param>
        /// <returns>JSON-схема команды</returns>
        public JSchema GetCommandSchema(string commandName)
        {
            // An object type with no properties, so any JSON object passes and no field is
            // required.
            var schema = new JSchema();
            schema.Type = JSchemaType.Object;
            return schema;
        }
        /// <summary>
        /// Получить JSON-схему результата команды
        /// </summary>
        /// <param name="commandName">Имя SAL-команды для построения схемы</param>
        /// <returns>JSON-схема результата команды</returns>
        public JSchema GetResultSchema(string commandName)
        {
            // An empty schema accepts any JSON value, so the result shape is not constrained here.
            var schema = new JSchema();
            return schema;
        }
    }
}
