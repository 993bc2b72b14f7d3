/*
 * Handles the BackProcessHandlers.QueryFilterSingle command. Validation, the service call and
 * error publishing follow the same path as the other BackProcessHandler handlers: validate, call
 * the "BackProcessHandler" service with the operation name, then publish either Success data or a
 * Fatal error. The file adds a command schema for a recursive filter of And/Or groups over field
 * comparisons, plus an optional Default flag.
 */
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;

namespace CRUD.BackProcessHandler
{
	[SalCommandName("BackProcessHandlers.QueryFilterSingle")]
	public class BackProcessHandlerQueryFilterSingleCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
	{
        private readonly ICRUDServiceManager _manager;

        private readonly ISalClient _salClient;
        
        public BackProcessHandlerQueryFilterSingleCommandHandler (ICRUDServiceManager manager, 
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
                // A failed validation ends the call silently here, before any query runs.
                if (await base.ValidateCommand ("QueryFilterSingle", command, commandContext) == false)
                {
                    return;
                }
                
                // The whole command JObject, filter included, goes to the service unchanged under
                // the operation name QueryFilterSingle.
                var data = await ((_manager.GetService ("BackProcessHandler")) ?? throw SalError.CreateException ("ModelNotLoaded", "CRUD-модель 'BackProcessHandler' не загружена в рантайме", null, null)).ExecuteAsync ("QueryFilterSingle", command);
             
                await _salClient.PublishResultAsync (data, "Success", commandContext);
            }
			
            catch (Exception error)
			{
                await _salClient.PublishResultAsync (SalError.ToDto (error, "Fatal", null), commandContext);
            }
        }
        
        /// <summary>
        /// Filter may be an object or null. Its Operator must be And or Or, with And as the
        /// default. Default must be a boolean or null and defaults to false. In JSON Schema,
        /// defaults are annotations only, so validation does not insert missing values.
        /// </summary>
        public JSchema GetCommandSchema (string commandName)
		{
			return new ()
			{
				Type = JSchemaType.Object,

				Properties =
				{
					["Filter"] = new ()
					{
						Type = JSchemaType.Object | JSchemaType.Null,
						
						Properties =
						{
							["Operator"] = new ()
							{
								Type = JSchemaType.String,

								Default = "And",
								
								Enum =
								{
									"And",
									
									"Or"
								}
							},
							
							["Conditions"] = new ()
							{
								Type = JSchemaType.Array,
								
								Items =
								{
									new ()
									{
										// Each entry in Conditions must match at least one of two
										// shapes (AnyOf). One is a leaf comparison; the other is a
										// nested group with its own Operator and Conditions.
										// Example:
										// {"Operator":"Or","Conditions":[{"Name":"Id","Compare":"Equal","Value":1},{"Operator":"And","Conditions":[]}]}.
										Type = JSchemaType.Object,

										AnyOf =
										{
											new ()
											{
												// The leaf shape has Name (default Id), Type
												// (default long), Compare and Value. Compare is
												// limited to 27 operators, covering ordering, string
												// and regex matching, In/Between, null tests and
												// JSON operators. Value accepts any JSON type, with
												// 1 as the sample default. The nested group's
												// Conditions is typed only as an array, so entries
												// below the first level are not checked against
												// these shapes.
												Type = JSchemaType.Object,
												
												Properties =
												{
													["Name"] = new ()
													{
														Type = JSchemaType.String,
														
														Default = "Id"
													},
													
													["Type"] = new ()
													{
														Type = JSchemaType.String,
														
														Default = "long"
													},
													
													["Compare"] = new ()
													{
														Type = JSchemaType.String,
														
														Default = "Equal",
														
														Enum =
														{
															"Equal",
															
															"NotEqual",
															
															"LessThan",
															
															"LessThanOrEqual",
															
															"GreaterThan",
															
															"GreaterThanOrEqual",
															
															"StartsWith",
															
															"Contains",
															
															"EndsWith",
															
															"NotStartsWith",
															
															"NotContains",
															
															"NotEndsWith",
															
															"Regex",
															
															"NotRegex",
															
															"RegexCase",
															
															"NotRegexCase",
															
															"In",
															
															"NotIn",
															
															"IsNull",
															
															"IsNotNull",
															
															"Between",
															
															"NotBetween",
															
															"JsonIn",
															
															"JsonNotIn",
															
															"JsonPath",
															
															"JsonArrayIn",
															
															"JsonArrayNotIn"
														}
													},
													
													["Value"] = new ()
													{
														Type = JSchemaType.String | JSchemaType.Number | JSchemaType.Integer | JSchemaType.Boolean | JSchemaType.Object | JSchemaType.Array | JSchemaType.Null,
														
														Default = 1
													}
												}
											},

											new ()
											{
												Type = JSchemaType.Object,

												Properties =
												{
													["Operator"] = new ()
													{
														Type = JSchemaType.String,

														Default = "And",
														
														Enum =
														{
															"And",
															
															"Or"
														}
													},
													
													["Conditions"] = new ()
													{
														Type = JSchemaType.Array
													}
												}
											}
										}
									}
								}
							}
						}
					},
					
					["Default"] = new ()
					{
						Type = JSchemaType.Boolean | JSchemaType.Null,
						
						Default = false
					}
                }
            };
        }   

        /// <summary>
        /// The empty result schema places no constraint on what the service returns.
        /// </summary>
        public JSchema GetResultSchema (string commandName)
		{
            return new ();
		}
    }
}
