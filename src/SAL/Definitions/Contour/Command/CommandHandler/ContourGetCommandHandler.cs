/*
 * Handles a Contours.Get command. It checks the command against the "Get" operation, runs it on
 * the "Contour" CRUD service, and publishes the result as "Success". If the service is missing, a
 * ModelNotLoaded exception is raised. That exception, like any other on the path, is published as
 * an error DTO through the same client. The schema declares one integer "Id".
 */
#pragma warning disable CS8600
#pragma warning disable CS8602
#pragma warning disable CS8603
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.Infrastructure;
using System;
using System.Threading.Tasks;

namespace CRUD.Contour {
    [SalCommandName("Contours.Get")]
    // ReSharper disable once UnusedType.Global
    public class ContourGetCommandHandler : BaseModelValidation, ICommonCommandHandler2 {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public ContourGetCommandHandler(ICRUDServiceManager manager, ISalClient salClient) :
            base(salClient, ContourConfig.Value) {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext) {
            try {
                // The lookup happens per call, so it fails only when the model is absent at the
                // moment this command arrives.
                if (await ValidateCommand("Get", command, commandContext)) {
                    var result = await (_manager.GetService("Contour") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Contour' не загружена в рантайме", null, null)).ExecuteAsync("Get", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            } catch (Exception ex) {
                await _salClient.PublishResultAsync(SalError.ToDto(ex), commandContext);
            }
        }

        /// <summary>
        /// "Id" is not listed as required, so {} passes this schema. {"Id": "5"} fails because a
        /// string is not an integer.
        /// </summary>
        public JSchema GetCommandSchema(string commandName) {
            return new JSchema() {
                Type = JSchemaType.Object,
                Properties = {
                    ["Id"] = new JSchema { Type = JSchemaType.Integer },
                }
            };
        }

        /// <summary>
        /// An empty schema accepts any result shape.
        /// </summary>
        public JSchema GetResultSchema(string commandName) {
            return new JSchema();
        }

    }
}
