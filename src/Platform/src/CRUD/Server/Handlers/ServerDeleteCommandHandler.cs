/*
 * Handles Servers.Delete by validating the command, running the Server service's Delete with the
 * command's Id and publishing the empty reply as Success. Errors are published as Fatal.
 */
using Autofac;
using CRUD.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Syntax.Common;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace CRUD.Server
{
	[SalCommandName("Servers.Delete")]
	public class ServerDeleteCommandHandler : BaseModelValidation, ICommonCommandHandler2
	{
		private readonly ICRUDServiceManager _manager;
		private readonly ISalClient _salClient;

		public ServerDeleteCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, ServerConfig.Value)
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

				// A null from GetService becomes a ModelNotLoaded exception, which the catch below
				// publishes as Fatal.
				var service = _manager.GetService("Server") ?? throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель 'Server' не загружена в рантайме");

				var result = await service.ExecuteAsync("Delete", command);

				await _salClient.PublishResultAsync(result, "Success", commandContext);
			}
			catch (Exception e)
			{
				await _salClient.PublishResultAsync(SalError.ToDto(e, "Fatal"), commandContext);
			}
		}

		public JSchema GetCommandSchema(string commandName)
		{
			// Only Id is described, as an integer, and it is not listed as required. The executor
			// reads it as a long.
			return new JSchema
			{
				Type = JSchemaType.Object,
				Properties = { ["Id"] = new JSchema { Type = JSchemaType.Integer } }
			};
		}

		public JSchema GetResultSchema(string commandName)
		{
			// An empty schema places no constraint on the result.
			return new JSchema();
		}
	}
}
