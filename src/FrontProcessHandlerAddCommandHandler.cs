/*
 * Handles the FrontProcessHandlers.Add bus command. The command is first checked by
 * ValidateCommand, then passed to the executor registered under the FrontProcessHandler model, and
 * that executor's result is published as Success. Any exception on that path, including a missing
 * model, is caught and published as a Fatal error result, so these steps never escape Handle.
 */
using Newtonsoft.Json.Schema;
using SAL.CRUD.Core.Definitions;
using CRUD.FrontProcessHandler;
using SAL.API;
using SAL.Infrastructure;
using SAL.CRUD.Core.Implementations.Validation;

namespace CRUD.FrontProcessHandler
{
	[SalCommandName("FrontProcessHandlers.Add")]
	public class FrontProcessHandlerAddCommandHandler : BaseModelValidation, ICommonCommandHandler2
	{
		private readonly ICRUDServiceManager _manager;
		private readonly ISalClient _salClient;

		public FrontProcessHandlerAddCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
			: base(salClient, FrontProcessHandlerConfig.Value)
		{
			_manager = manager;
			_salClient = salClient;
		}

		public async Task Handle(Newtonsoft.Json.Linq.JObject command, CommandContext commandContext, ExecutingContext executingContext)
		{
			try
			{
				// When validation returns false, Handle publishes nothing itself and just returns.
				if(await ValidateCommand(@"Add", command, commandContext))
				{
					var commandResult =
						await (_manager.GetService(@"FrontProcessHandler") ??
						       throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель 'FrontProcessHandler' не загружена в рантайме"))
							.ExecuteAsync(@"Add", command);

					await _salClient.PublishResultAsync(commandResult, @"Success", commandContext);
				}
			}
			catch(Exception ex)
			{
				await _salClient.PublishResultAsync(SalError.ToDto(ex, @"Fatal", null), commandContext);
			}
		}

		/// <summary>
		/// commandName is ignored. The schema comes from the same model config that the constructor
		/// passes to the base class.
		/// </summary>
		public JSchema GetCommandSchema(string commandName)
		{
			return SAL.CRUD.Core.Syntax.Common.SyntaxHelper.GetJSchema(_config, false, null);
		}

		public JSchema GetResultSchema(string commandName)
		{
			// An empty schema places no constraints on the result.
			return new JSchema();
		}
	}
}
