/*
 * Handles the ServerProjects.Update command. Handle validates the command against
 * ServerProjectConfig.Value, fetches the runtime "ServerProject" CRUD service and runs its
 * "Update" operation. It publishes the outcome as Success, or a Fatal error DTO if anything
 * throws. The command schema expects a single Model object built from the same model config.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.CRUD.Core.Syntax.Common;
using SAL.Infrastructure;

#pragma warning disable CS0162
namespace CRUD.ServerProject
{
	/// <summary>
	/// The attribute binds this handler to the command name "ServerProjects.Update".
	/// </summary>
	[SalCommandName("ServerProjects.Update")]
	public class ServerProjectUpdateCommandHandler : BaseModelValidation, ICommonCommandHandler2
	{
		private readonly ICRUDServiceManager _manager;
		private readonly ISalClient _salClient;

		public ServerProjectUpdateCommandHandler(ICRUDServiceManager manager, ISalClient salClient) : base(salClient, ServerProjectConfig.Value)
		{
			_manager = manager;
			_salClient = salClient;
		}
		public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
		{
			try
			{
				if (!await ValidateCommand("Update", command, commandContext))
					return;
				// A null service becomes a ModelNotLoaded exception, which the catch below
				// publishes as Fatal.
				var service = await _manager.GetService("ServerProject") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'ServerProject' не загружена в рантайме");
				var result = await service.ExecuteAsync("Update", command);
				await _salClient.PublishResultAsync(result, "Success", commandContext);
			}
			catch (Exception ex)
			{
				await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
			}
		}

		/// <summary>
		/// The Model schema is generated from _config, the model config given to the base class, so
		/// it follows ServerProjectConfig automatically.
		/// </summary>
		public JSchema GetCommandSchema(string commandName)
		{
			return new JSchema()
			{
				Type = JSchemaType.Object,
				Properties = {
					{ nameof(CommandSyntax.Model), SyntaxHelper.GetJSchema(_config, true) }
				
				}
			};
		}

		public JSchema GetResultSchema(string commandName)
		{
			// An empty schema, so the result is not constrained.
			return new JSchema() { };
		}
	}
}
#pragma warning restore CS0162
