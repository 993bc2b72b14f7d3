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
    /// Обработчик команды: Обновление списка записей
    /// </summary>
    [SAL.Infrastructure.SalCommandName("Layers.UpdateList")]
    public class LayerUpdateListCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;
        /// <summary>
        /// Конструктор обработчика команды
        /// </summary>
        /// <param name="manager">Менеджер сервисов</param>
        /// <param name="salClient">SAL-клиент (может использоваться для публикации событий/ответов)</param>
        public LayerUpdateListCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, LayerConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }
        /// <summary>
        /// Обработка команды: Обновление списка записей
        /// </summary>
        /// <param name="command">Входная команда</param>
        /// <param name="commandContext">Контекст команды</param>
        /// <param name="executingContext">Контекст выполнения</param>
        /// <returns>Задача выполнения</returns>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            // All exceptions below end in a published Fatal error DTO rather than propagating out
            // of Handle.
            try
            {
                var validate = await ValidateCommand("UpdateList", command, commandContext);
                if (!validate)
                {
                    // On a failed validation this returns without publishing or touching the CRUD
                    // service.
                    return;
                }
                var crudService = _manager.GetService("Layer") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме");
                // The whole Models array is passed in one ExecuteAsync call, so the list update is
                // one service operation.
                var result = await crudService.ExecuteAsync("UpdateList", command);
                await _salClient.PublishResultAsync(result, "Success", commandContext);
            }
            catch (Exception e)
            {
                var err = SalError.ToDto(e, "Fatal");
                await _salClient.PublishResultAsync(err, commandContext);
            }
        }
        /// <summary>
        /// Получить JSON-схему команды обновления списка записей
        /// </summary>
        /// <param name="commandName">Имя SAL-команды для построения схемы</param>
        /// <returns>JSON-схема команды</returns>
        public JSchema GetCommandSchema(string commandName)
        {
            var schema = new JSchema();
            schema.Type = JSchemaType.Object;
            // Each array item uses the same model schema as the single Update command. The array
            // has no length limit, so an empty list also passes.
            schema.Properties["Models"] = new JSchema { Type = JSchemaType.Array, Items = { SAL.CRUD.Core.Syntax.Common.SyntaxHelper.GetJSchema(_config, true) } };
            return schema;
        }
        /// <summary>
        /// Получить JSON-схему результата команды
        /// </summary>
        /// <param name="commandName">Имя SAL-команды для построения схемы</param>
        /// <returns>JSON-схема результата команды</returns>
        public JSchema GetResultSchema(string commandName)
        {
            // An empty schema accepts any JSON value, so the list result is not constrained.
            var schema = new JSchema();
            return schema;
        }
    }
}
