using System;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.CRUD.Core.Syntax.Common;
using SAL.Infrastructure;

// Импортируем типы сборки.
using CRUD.Contour;

namespace CRUD.Contour
{
    /// <summary>
    /// Обработчик команды Contours.Add.
    /// </summary>
    /// <param name="manager">Менеджер сервисов CRUD.</param>
    /// <param name="salClient">Клиент SAL.</param>
    [SalCommandName("Contours.Add")]
    public class ContourAddCommandHandler
    (
        ICRUDServiceManager manager,
        ISalClient salClient
    )
    : BaseModelValidation(salClient, ContourConfig.Value), ICommonCommandHandler2
    {
        #region Методы

        /// <summary>
        /// Выполнение команды.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <param name="commandContext">Контекст обработки.</param>
        /// <param name="executingContext">Контекст выполнения.</param>
        /// <returns>Результат операции.</returns>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            // Every exception, whether from validation, service lookup, dispatch or the Success
            // publish, is caught and published as Fatal instead of rethrown, so Handle completes
            // normally. If that error publish also throws, the exception leaves Handle.
            try
            {
                // The first argument must be a name the executor dispatch accepts. When validation
                // returns false, this method publishes nothing.
                if (await ValidateCommand("Add", command, commandContext))
                {
                    // The service is looked up on every call, not held from construction. A null
                    // result becomes ModelNotLoaded, which the catch below publishes as Fatal.
                    ICRUDCommandExecutor service = manager.GetService("Contour") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Contour' не загружена в рантайме");
                    // This name must match a case in the executor switch, or HandlerNotConfigured
                    // is thrown.
                    var result = await service.ExecuteAsync("Add", command);
                    await salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception error)
            {
                // The error publish uses the overload without a status string, and ToDto is given
                // Fatal for every exception type.
                await salClient.PublishResultAsync(SalError.ToDto(error, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Возвращает схему команды для ожидаемой платформой пары методов JSchema ICommandSchemeCreator.
        /// </summary>
        /// <param name="commandName">Имя команды.</param>
        /// <returns>Синтаксическая JSON-Schema команды.</returns>
        public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
        {
            // Add takes the model fields at the top level, so its command schema is the model
            // schema built from the base class _config. commandName is not used.
            return SyntaxHelper.GetJSchema(_config);
        }

        /// <summary>
        /// Возвращает схему результата для пары методов JSchema ICommandSchemeCreator.
        /// </summary>
        /// <param name="commandName">Имя команды.</param>
        /// <returns>JSON-Schema результата.</returns>
        public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
        {
            // An empty schema puts no constraint on the result.
            return new Newtonsoft.Json.Schema.JSchema();
        }

        #endregion
    }

    /// <summary>
    /// Обработчик команды Contours.AddList.
    /// </summary>
    /// <param name="manager">Менеджер сервисов CRUD.</param>
    /// <param name="salClient">Клиент SAL.</param>
    [SalCommandName("Contours.AddList")]
    public class ContourAddListCommandHandler
    (
        ICRUDServiceManager manager,
        ISalClient salClient
    )
    : BaseModelValidation(salClient, ContourConfig.Value), ICommonCommandHandler2
    {
        #region Методы

        /// <summary>
        /// Выполнение команды.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <param name="commandContext">Контекст обработки.</param>
        /// <param name="executingContext">Контекст выполнения.</param>
        /// <returns>Результат операции.</returns>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // ValidateCommand is called once with the whole command.
                if (await ValidateCommand("AddList", command, commandContext))
                {
                    ICRUDCommandExecutor service = manager.GetService("Contour") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Contour' не загружена в рантайме");
                    var result = await service.ExecuteAsync("AddList", command);
                    await salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception error)
            {
                await salClient.PublishResultAsync(SalError.ToDto(error, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Возвращает схему команды для ожидаемой платформой пары методов JSchema ICommandSchemeCreator.
        /// </summary>
        /// <param name="commandName">Имя команды.</param>
        /// <returns>Синтаксическая JSON-Schema команды.</returns>
        public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
        {
            // Models is an array whose single item schema applies to every element. It is not
            // marked required, so a command without Models passes this schema and then fails in
            // the executor, which gets published as Fatal.
            return new Newtonsoft.Json.Schema.JSchema
            {
                Type = Newtonsoft.Json.Schema.JSchemaType.Object,
                Properties =
                {
                    { "Models", new Newtonsoft.Json.Schema.JSchema
                    {
                        Type = Newtonsoft.Json.Schema.JSchemaType.Array,
                        Items =
                        {
                            SyntaxHelper.GetJSchema(_config)
                        }
                    }}
                }
            };
        }

        /// <summary>
        /// Возвращает схему результата для пары методов JSchema ICommandSchemeCreator.
        /// </summary>
        /// <param name="commandName">Имя команды.</param>
        /// <returns>JSON-Schema результата.</returns>
        public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema();
        }

        #endregion
    }

    /// <summary>
    /// Обработчик команды Contours.Delete.
    /// </summary>
    /// <param name="manager">Менеджер сервисов CRUD.</param>
    /// <param name="salClient">Клиент SAL.</param>
    [SalCommandName("Contours.Delete")]
    public class ContourDeleteCommandHandler
    (
        ICRUDServiceManager manager,
        ISalClient salClient
    )
    : BaseModelValidation(salClient, ContourConfig.Value), ICommonCommandHandler2
    {
        #region Методы

        /// <summary>
        /// Выполнение команды.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <param name="commandContext">Контекст обработки.</param>
        /// <param name="executingContext">Контекст выполнения.</param>
        /// <returns>Результат операции.</returns>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("Delete", command, commandContext))
                {
                    ICRUDCommandExecutor service = manager.GetService("Contour") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Contour' не загружена в рантайме");
                    var result = await service.ExecuteAsync("Delete", command);
                    await salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception error)
            {
                await salClient.PublishResultAsync(SalError.ToDto(error, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Возвращает схему команды для ожидаемой платформой пары методов JSchema ICommandSchemeCreator.
        /// </summary>
        /// <param name="commandName">Имя команды.</param>
        /// <returns>Синтаксическая JSON-Schema команды.</returns>
        public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
        {
            // Only Id is described, as an integer that is not required. The executor reads a
            // missing Id as 0.
            return new Newtonsoft.Json.Schema.JSchema
            {
                Type = Newtonsoft.Json.Schema.JSchemaType.Object,
                Properties =
                {
                    { "Id", new Newtonsoft.Json.Schema.JSchema
                    {
                        Type = Newtonsoft.Json.Schema.JSchemaType.Integer
                    }}
                }
            };
        }

        /// <summary>
        /// Возвращает схему результата для пары методов JSchema ICommandSchemeCreator.
        /// </summary>
        /// <param name="commandName">Имя команды.</param>
        /// <returns>JSON-Schema результата.</returns>
        public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema();
        }

        #endregion
    }

    /// <summary>
    /// Обработчик команды Contours.DeleteAll.
    /// </summary>
    /// <param name="manager">Менеджер сервисов CRUD.</param>
    /// <param name="salClient">Клиент SAL.</param>
    [SalCommandName("Contours.DeleteAll")]
    public class ContourDeleteAllCommandHandler
    (
        ICRUDServiceManager manager,
        ISalClient salClient
    )
    : BaseModelValidation(salClient, ContourConfig.Value), ICommonCommandHandler2
    {
        #region Методы

        /// <summary>
        /// Выполнение команды.
        /// </summary>
        /// <param name="command">Параметры команды.</param>
        /// <param name="commandContext">Контекст обработки.</param>
        /// <param name="executingContext">Контекст выполнения.</param>
        /// <returns>Результат операции.</returns>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // Nothing in the command narrows this delete.
                if (await ValidateCommand("DeleteAll", command, commandContext))
                {
                    ICRUDCommandExecutor service = manager.GetService("Contour") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Contour' не загружена в рантайме");
                    var result = await service.ExecuteAsync("DeleteAll", command);
                    await salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception error)
            {
                await salClient.PublishResultAsync(SalError.ToDto(error, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Возвращает схему команды для ожидаемой платформой пары методов JSchema ICommandSchemeCreator.
        /// </summary>
        /// <param name="commandName">Имя команды.</param>
        /// <returns>Синтаксическая JSON-Schema команды.</returns>
        public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
        {
            // Any JSON object is accepted, since the executor reads no fields for DeleteAll.
            return new Newtonsoft.Json.Schema.JSchema
            {
                Type = Newtonsoft.Json.Schema.JSchemaType.Object
            };
        }

        /// <summary>
        /// Возвращает схему результата для пары методов JSchema ICommandSchemeCreator.
        /// </summary>
        /// <param name="commandName">Имя команды.</param>
        /// <returns>JSON-Schema результата.</returns>
        public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema();
        }

        #endregion
    }
}
