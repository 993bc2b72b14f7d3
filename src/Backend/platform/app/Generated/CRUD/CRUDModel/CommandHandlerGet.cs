/*
 * Handles "CRUDModels.Get". After the base class validates the command as "Get", the CRUD service
 * named "CRUDModel" executes it and the returned JObject is published as the result. Any exception
 * is converted by SalError.ToDto and published in its place.
 */
namespace CRUD.CRUDModel
{
    using System;
    using System.Threading.Tasks;
    using Autofac;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Schema;
    using SAL.API;
    using SAL.CRUD.Core.Definitions;
    using SAL.CRUD.Core.Implementations.Validation;
    using SAL.CRUD.Core.Syntax.Common;
    using SAL.Infrastructure;

    [SalCommandNameAttribute("CRUDModels.Get")]
    public class CRUDModelGetCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public CRUDModelGetCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, CRUDModelConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Validation, service lookup, execution and the success publish all sit inside one try. A
        /// failure at any of them is therefore published as an error DTO rather than thrown to the
        /// caller.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("Get", command, commandContext))
                {
                    var service = _manager.GetService("CRUDModel")
                        ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'CRUDModel' не загружена в рантайме");
                    JObject result = await service.ExecuteAsync("Get", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex), commandContext);
            }
        }

        public JSchema GetCommandSchema(string commandName)
        {
            // Same shape as the Delete schema: an optional integer "Id". commandName is ignored,
            // so the same schema is returned whatever name is asked for.
            return new JSchema
            {
                Type = JSchemaType.Object,
                Properties = {
                    {
                        "Id", new JSchema()
                        {
                            Type = JSchemaType.Integer
                        }
                    },
                }
            };
        }

        public JSchema GetResultSchema(string commandName)
        {
            // The result schema is left unconstrained.
            return new JSchema();
        }
    }
}
