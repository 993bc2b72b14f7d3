/*
 * Handles the BackProcessHandlers.UpdateList command. It validates the command and passes it whole
 * to the "BackProcessHandler" CRUD service as an UpdateList operation. It publishes the returned
 * data as Success, or any exception as a Fatal error. The command schema describes a Models array
 * whose items are generated from the model configuration.
 */
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.CRUD.Core.Syntax.Common;
using SAL.Infrastructure;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;

namespace CRUD.BackProcessHandler
{
	[SalCommandName("BackProcessHandlers.UpdateList")]
	public class BackProcessHandlerUpdateListCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
	{
        private readonly ICRUDServiceManager _manager;

        private readonly ISalClient _salClient;
        
        public BackProcessHandlerUpdateListCommandHandler (ICRUDServiceManager manager, 
                         ISalClient salClient) : 
                         
                         base (salClient, BackProcessHandlerConfig.Value)
		{            
            _manager = manager;            
            
            _salClient = salClient;
		}
        
        public async Task Handle (JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try 
            {
                // Validation comes before the service lookup, so a rejected command does not need
                // the model to be loaded.
                if (await base.ValidateCommand ("UpdateList", command, commandContext) == false)
                {
                    return;
                }
                
                // The full command, with all entries in Models, is forwarded in one ExecuteAsync
                // call; splitting it into per-model updates is left to the service.
                var data = await ((_manager.GetService ("BackProcessHandler")) ?? throw SalError.CreateException ("ModelNotLoaded", "CRUD-модель 'BackProcessHandler' не загружена в рантайме", null, null)).ExecuteAsync ("UpdateList", command);
             
                await _salClient.PublishResultAsync (data, "Success", commandContext);
            }
			
            catch (Exception error)
			{
                await _salClient.PublishResultAsync (SalError.ToDto (error, "Fatal", null), commandContext);
            }
        }
        
        /// <summary>
        /// Each item in Models uses the schema that SyntaxHelper.GetJSchema builds from the
        /// inherited _config. The base constructor filled _config from
        /// BackProcessHandlerConfig.Value, so the item shape follows that model definition.
        /// </summary>
        public JSchema GetCommandSchema (string commandName)
		{
			return new ()
			{
				Type = JSchemaType.Object,
				
				Properties =
				{
					["Models"] = new ()
					{
						Type = JSchemaType.Array,
                        
						Items =
						{
							SyntaxHelper.GetJSchema (_config, true, null)
						}
                    }
                }
            };
        }
		
        /// <summary>
        /// An empty schema, so the result is not described to callers.
        /// </summary>
        public JSchema GetResultSchema (string commandName)
		{
            return new ();
		}
    }
}
