/*
 * Five server-exposed command handlers that route MailTemplates commands to the CRUD service
 * registered under the name "MailTemplate". Each handler has the same shape. Its Handle method
 * looks up the service through the injected ICRUDServiceManager and passes the raw JObject command
 * to ExecuteAsync with a fixed operation name. It then returns the service's JObject unchanged.
 * Command schemas come from CommandSchemas.Of for that same operation name, and no result schema
 * is declared.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CRUD.Core.Definitions;
using CRUD.Core.Syntax.Common;
using SAL.Abstractions;
using SAL.Schema;

/// <summary>
/// MailTemplates.Command — обработчики команд CRUD-модели MailTemplate.
/// </summary>
namespace CRUD.Models.MailTemplate
{
    /// <summary>
    /// MailTemplates.QueryFilterFirst — вывести первый шаблон письма с возможной фильтрацией.
    /// </summary>
    [Command(
		name: "MailTemplates.QueryFilterFirst",
		exposure: Exposure.Server)]

    public class MailTemplateQueryFilterFirstCommandHandler : Core.Implementations.Validation.BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        /// <summary>
        /// Kept so the service can be resolved on every command. Only the manager is held, never
        /// the service itself.
        /// </summary>
        private readonly ICRUDServiceManager _manager;

		/// <summary>
		/// The MailTemplate model configuration goes to the base class. GetCommandSchema later
		/// reads it back through the inherited _config.
		/// </summary>
		public MailTemplateQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(MailTemplateConfig.Value)
		{
			_manager = manager;
		}

		/// <summary>
		/// The operation run is fixed by this class. For example, a command sent here always
		/// executes "QueryFilterFirst", whatever commandName holds. The context is not forwarded to
		/// the service.
		/// </summary>
		public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            // The lookup happens on each call rather than once in the constructor, so the handler
            // uses whatever service is present at call time. If none is registered, the command
            // fails with a SALCommandException coded "ModelNotLoaded" before anything runs.
            var service = _manager.GetService("MailTemplate") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'MailTemplate' не загружена в рантайме");
            // The command object is passed on as received, with no validation or reshaping here.
            // Any checking of its fields is left to the service.
            return await service.ExecuteAsync("QueryFilterFirst", command);
        }

		public PropertyConfig[] GetCommandSchema(string commandName)
        {
            // The operation string here must match the one passed to ExecuteAsync in Handle.
            // Otherwise the advertised schema would describe a different operation from the one
            // that actually runs.
            return CommandSchemas.Of(_config, "QueryFilterFirst");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            // Null means this provider gives no result schema for the command.
            return null;
        }
    }

    /// <summary>
    /// MailTemplates.QueryFilterSingle — вывести шаблон письма с возможной фильтрацией.
    /// </summary>
    [Command(
		name: "MailTemplates.QueryFilterSingle",
		exposure: Exposure.Server)]

    public class MailTemplateQueryFilterSingleCommandHandler : Core.Implementations.Validation.BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

		/// <summary>
		/// Same wiring as the QueryFilterFirst handler. Only the operation name differs.
		/// </summary>
		public MailTemplateQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(MailTemplateConfig.Value)
		{
			_manager = manager;
		}

		public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("MailTemplate") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'MailTemplate' не загружена в рантайме");
            // Runs "QueryFilterSingle". Its results are shaped by the service, not by this
            // handler.
            return await service.ExecuteAsync("QueryFilterSingle", command);
        }

		public PropertyConfig[] GetCommandSchema(string commandName)
        {
            // Schema lookup for "QueryFilterSingle", kept in step with the operation that Handle
            // executes.
            return CommandSchemas.Of(_config, "QueryFilterSingle");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    /// <summary>
    /// MailTemplates.Update — обновить шаблон письма.
    /// </summary>
    [Command(
		name: "MailTemplates.Update",
		exposure: Exposure.Server)]

    public class MailTemplateUpdateCommandHandler : Core.Implementations.Validation.BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

		public MailTemplateUpdateCommandHandler(ICRUDServiceManager manager) : base(MailTemplateConfig.Value)
		{
			_manager = manager;
		}

		public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("MailTemplate") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'MailTemplate' не загружена в рантайме");
            // Runs "Update" on the service with the whole command object. Which record changes is
            // decided by the service from that object.
            return await service.ExecuteAsync("Update", command);
        }

		public PropertyConfig[] GetCommandSchema(string commandName)
        {
            // The input fields for "Update" are taken from the model configuration.
            return CommandSchemas.Of(_config, "Update");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    /// <summary>
    /// MailTemplates.Delete — удалить шаблоны писем.
    /// </summary>
    [Command(
		name: "MailTemplates.Delete",
		exposure: Exposure.Server)]

    public class MailTemplateDeleteCommandHandler : Core.Implementations.Validation.BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

		public MailTemplateDeleteCommandHandler(ICRUDServiceManager manager) : base(MailTemplateConfig.Value)
		{
			_manager = manager;
		}

		public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("MailTemplate") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'MailTemplate' не загружена в рантайме");
            // Runs "Delete" with the full command. Whether one or several records are removed
            // depends on what the service reads from the command.
            return await service.ExecuteAsync("Delete", command);
        }

		public PropertyConfig[] GetCommandSchema(string commandName)
        {
            // Schema for "Delete", matching the operation name used in Handle.
            return CommandSchemas.Of(_config, "Delete");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            return null;
        }
    }

    /// <summary>
    /// MailTemplates.Config — конфигурация и схемы.
    /// </summary>
    [Command(
		name: "MailTemplates.Config",
		exposure: Exposure.Server)]

    public class MailTemplateConfigCommandHandler : Core.Implementations.Validation.BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

		public MailTemplateConfigCommandHandler(ICRUDServiceManager manager) : base(MailTemplateConfig.Value)
		{
			_manager = manager;
		}

		public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("MailTemplate") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'MailTemplate' не загружена в рантайме");
            // Runs the service's "Config" operation. It is dispatched like the data commands, so
            // it also fails with "ModelNotLoaded" when no service is registered.
            return await service.ExecuteAsync("Config", command);
        }

		public PropertyConfig[] GetCommandSchema(string commandName)
        {
            return CommandSchemas.Of(_config, "Config");
        }

        public PropertyConfig[] GetResultSchema(string commandName)
        {
            // Like the other handlers, no result schema is supplied for "Config".
            return null;
        }
    }
}
