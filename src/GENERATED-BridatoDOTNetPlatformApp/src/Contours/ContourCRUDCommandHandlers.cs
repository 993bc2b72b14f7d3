/*
 * Binds the commands Contours.Add, Contours.AddList, Contours.Delete, Contours.DeleteAll and
 * Contours.DeleteList to thin handlers that forward to the Contour executor. On every call a
 * handler asks the service manager for the "Contour" service and throws SALCommandException with
 * code ModelNotLoaded if none is returned. It then passes the command on under a fixed action
 * name, which must match a case in the executor's switch. Each handler also exposes its action's
 * input schema, built from the Contour configuration, and declares no result schema.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.Contour
{
	//##############################################AddCommand
	[Command("Contours.Add")]
	public class ContourAddCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
	{
		/// <summary>
		/// The manager is queried on each call rather than once in the constructor, so a model
		/// loaded after construction is still found.
		/// </summary>
		private readonly ICRUDServiceManager _manager;

		public ContourAddCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
		{
			_manager = manager;
		}

		/// <summary>
		/// The fixed string "Add" is what the executor dispatches on, whatever commandName arrives
		/// here.
		/// </summary>
		public async Task<JObject> Handle(string commandName, JObject command, SALContext context) => 
            await (_manager.GetService("Contour") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Contour' не загружена в рантайме")).ExecuteAsync("Add", command);

        /// <summary>
        /// _config comes from the base class, built from ContourConfig.Value, and the schema is
        /// selected by the same action name that is forwarded.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Add");

		/// <summary>
		/// A null result schema means no output shape is declared.
		/// </summary>
		public PropertyConfig[]? GetResultSchema(string commandName) => null;
	}

	//##############################################AddListCommand
	[Command("Contours.AddList")]
	public class ContourAddListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
	{
		private readonly ICRUDServiceManager _manager;

		public ContourAddListCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
		{
			_manager = manager;
		}

		/// <summary>
		/// Forwards as AddList, so the payload needs a Models array for the executor.
		/// </summary>
		public async Task<JObject> Handle(string commandName, JObject command, SALContext context) => 
            await (_manager.GetService("Contour") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Contour' не загружена в рантайме")).ExecuteAsync("AddList", command);

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "AddList");

		public PropertyConfig[]? GetResultSchema(string commandName) => null;
	}

	//##############################################DeleteCommand
	[Command("Contours.Delete")]
	public class ContourDeleteCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
	{
		private readonly ICRUDServiceManager _manager;

		public ContourDeleteCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
		{
			_manager = manager;
		}

		/// <summary>
		/// Forwards as Delete, which reads a single long Id from the payload.
		/// </summary>
		public async Task<JObject> Handle(string commandName, JObject command, SALContext context) => 
            await (_manager.GetService("Contour") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Contour' не загружена в рантайме")).ExecuteAsync("Delete", command);

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Delete");

		public PropertyConfig[]? GetResultSchema(string commandName) => null;
	}

	//##############################################DeleteAllCommand
	[Command("Contours.DeleteAll")]
	public class ContourDeleteAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
	{
		private readonly ICRUDServiceManager _manager;

		public ContourDeleteAllCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
		{
			_manager = manager;
		}

		/// <summary>
		/// Forwards as DeleteAll, which calls the repository's DeleteAllAsync without using any
		/// payload field.
		/// </summary>
		public async Task<JObject> Handle(string commandName, JObject command, SALContext context) => 
            await (_manager.GetService("Contour") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Contour' не загружена в рантайме")).ExecuteAsync("DeleteAll", command);

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "DeleteAll");

		public PropertyConfig[]? GetResultSchema(string commandName) => null;
	}

	//##############################################DeleteListCommand
	[Command("Contours.DeleteList")]
	public class ContourDeleteListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
	{
		private readonly ICRUDServiceManager _manager;

		public ContourDeleteListCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
		{
			_manager = manager;
		}

		/// <summary>
		/// Forwards as DeleteList, which needs an Ids array of longs in the payload.
		/// </summary>
		public async Task<JObject> Handle(string commandName, JObject command, SALContext context) => 
            await (_manager.GetService("Contour") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Contour' не загружена в рантайме")).ExecuteAsync("DeleteList", command);

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "DeleteList");

		public PropertyConfig[]? GetResultSchema(string commandName) => null;
	}


}
