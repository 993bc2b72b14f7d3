/*
 * Defines the bus entry points for the BackProcessHandlers Add, AddList, Delete and DeleteAll
 * commands, one class each, bound by the SalCommandName attribute. Each Handle validates the
 * payload through the base class, looks up the runtime "BackProcessHandler" CRUD service by name
 * and runs ExecuteAsync with its own action name. The outcome is published through the SAL client
 * as "Success", and any exception, including a missing service, is caught and published as a
 * "Fatal" DTO. GetCommandSchema describes the payload each command expects, and GetResultSchema
 * returns an empty schema.
 */
using System;
using System.Threading.Tasks;
using Autofac;
using Npgsql;
using Microsoft.EntityFrameworkCore;
using SAL.Infrastructure;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Conditions;
using SAL.CRUD.Core.Implementations.Mappers;
using Newtonsoft.Json.Linq;
using SAL.API;
using Newtonsoft.Json.Schema;
using SAL.CRUD.Core.Syntax.Common;
using SAL.CRUD.Core.Implementations.Validation;

namespace CRUD.BackProcessHandler
{
    [SalCommandName("BackProcessHandlers.Add")]
	public class BackProcessHandlerAddCommandHandler : BaseModelValidation, ICommonCommandHandler2
	{
		/// <summary>
		/// Looked up on every call, so the service is resolved when the command runs, not when the
		/// handler is built.
		/// </summary>
		private readonly ICRUDServiceManager _manager;
		private readonly ISalClient _salClient;

		public BackProcessHandlerAddCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
			: base(salClient, BackProcessHandlerConfig.Value)
		{
			_manager = manager;
			_salClient = salClient;
		}

		public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
		{
			try
			{
				// When validation fails, Handle returns without running the command or publishing
				// a result itself.
				if (!await ValidateCommand("Add", command, commandContext))
					return;

				// GetService returning null is turned into a ModelNotLoaded error, which the catch
				// below publishes as Fatal.
				var result = await (_manager.GetService("BackProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'BackProcessHandler' не загружена в рантайме"))
					.ExecuteAsync("Add", command);

				await _salClient.PublishResultAsync(result, "Success", commandContext);
			}
			catch (Exception ex)
			{
				// Exceptions are never rethrown; the caller learns of any failure only through the
				// published Fatal result.
				await _salClient.PublishResultAsync(ex.ToDto("Fatal"), commandContext);
			}
		}

		/// <summary>
		/// The payload for Add is a single model, so the schema built from the base's _config is
		/// returned as is; commandName is not used.
		/// </summary>
		public JSchema GetCommandSchema(string commandName)
		{
			return SyntaxHelper.GetJSchema(_config)!;
		}

		/// <summary>
		/// An empty schema places no constraint on the result.
		/// </summary>
		public JSchema GetResultSchema(string commandName)
		{
			return new JSchema();
		}
	}

    [SalCommandName("BackProcessHandlers.AddList")]
	public class BackProcessHandlerAddListCommandHandler : BaseModelValidation, ICommonCommandHandler2
	{
		private readonly ICRUDServiceManager _manager;
		private readonly ISalClient _salClient;

		public BackProcessHandlerAddListCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
			: base(salClient, BackProcessHandlerConfig.Value)
		{
			_manager = manager;
			_salClient = salClient;
		}

		public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
		{
			try
			{
				if (!await ValidateCommand("AddList", command, commandContext))
					return;

				var result = await (_manager.GetService("BackProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'BackProcessHandler' не загружена в рантайме"))
					.ExecuteAsync("AddList", command);

				await _salClient.PublishResultAsync(result, "Success", commandContext);
			}
			catch (Exception ex)
			{
				await _salClient.PublishResultAsync(ex.ToDto("Fatal"), commandContext);
			}
		}

		/// <summary>
		/// AddList wraps the same model schema as the item type of a Models array, matching the
		/// Models array that AddListAsync reads.
		/// </summary>
		public JSchema GetCommandSchema(string commandName)
		{
			return new JSchema
			{
				Type = JSchemaType.Object,
				Properties =
				{
					["Models"] = new JSchema
					{
						Type = JSchemaType.Array,
						Items =
						{
							SyntaxHelper.GetJSchema(_config)!,
						}
					}
				}
			};
		}

		public JSchema GetResultSchema(string commandName)
		{
			return new JSchema();
		}
	}

    [SalCommandName("BackProcessHandlers.Delete")]
	public class BackProcessHandlerDeleteCommandHandler : BaseModelValidation, ICommonCommandHandler2
	{
		private readonly ICRUDServiceManager _manager;
		private readonly ISalClient _salClient;

		public BackProcessHandlerDeleteCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
			: base(salClient, BackProcessHandlerConfig.Value)
		{
			_manager = manager;
			_salClient = salClient;
		}

		public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
		{
			try
			{
				if (!await ValidateCommand("Delete", command, commandContext))
					return;

				var result = await (_manager.GetService("BackProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'BackProcessHandler' не загружена в рантайме"))
					.ExecuteAsync("Delete", command);

				await _salClient.PublishResultAsync(result, "Success", commandContext);
			}
			catch (Exception ex)
			{
				await _salClient.PublishResultAsync(ex.ToDto("Fatal"), commandContext);
			}
		}

		/// <summary>
		/// Only an integer Id is described, which is the field DeleteAsync reads.
		/// </summary>
		public JSchema GetCommandSchema(string commandName)
		{
			return new JSchema
			{
				Type = JSchemaType.Object,
				Properties =
				{
					["Id"] = new JSchema
					{
						Type = JSchemaType.Integer
					},
				}
			};
		}

		public JSchema GetResultSchema(string commandName)
		{
			return new JSchema();
		}
	}

    [SalCommandName("BackProcessHandlers.DeleteAll")]
	public class BackProcessHandlerDeleteAllCommandHandler : BaseModelValidation, ICommonCommandHandler2
	{
		private readonly ICRUDServiceManager _manager;
		private readonly ISalClient _salClient;

		public BackProcessHandlerDeleteAllCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
			: base(salClient, BackProcessHandlerConfig.Value)
		{
			_manager = manager;
			_salClient = salClient;
		}

		public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
		{
			try
			{
				if (!await ValidateCommand("DeleteAll", command, commandContext))
					return;

				var result = await (_manager.GetService("BackProcessHandler") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'BackProcessHandler' не загружена в рантайме"))
					.ExecuteAsync("DeleteAll", command);

				await _salClient.PublishResultAsync(result, "Success", commandContext);
			}
			catch (Exception ex)
			{
				await _salClient.PublishResultAsync(ex.ToDto("Fatal"), commandContext);
			}
		}

		/// <summary>
		/// An object with no properties, since DeleteAll reads nothing from the command.
		/// </summary>
		public JSchema GetCommandSchema(string commandName)
		{
			return new JSchema
			{
				Type = JSchemaType.Object,
			};
		}

		public JSchema GetResultSchema(string commandName)
		{
			return new JSchema();
		}
	}
}
