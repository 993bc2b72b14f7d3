/*
 * Handles a Contours.GetAll command: the same validate, execute, publish sequence as the other
 * Contour handlers, with "GetAll" as the operation name. A null "Contour" service is reported as a
 * ModelNotLoaded error. That error, like any exception from validation, execution or publishing
 * the success result, is published as an error DTO rather than rethrown. The only declared input
 * is an optional "Limit".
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
    [SalCommandName("Contours.GetAll")]
    // ReSharper disable once UnusedType.Global
    public class ContourGetAllCommandHandler : BaseModelValidation, ICommonCommandHandler2 {
        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public ContourGetAllCommandHandler(ICRUDServiceManager manager, ISalClient salClient) :
            base(salClient, ContourConfig.Value) {
            _manager = manager;
            _salClient = salClient;
        }

        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext) {
            try {
                if (await ValidateCommand("GetAll", command, commandContext)) {
                    // The operation string here and in ValidateCommand above must stay identical,
                    // or the command is validated under one operation and run under another.
                    var result = await (_manager.GetService("Contour") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'Contour' не загружена в рантайме", null, null)).ExecuteAsync("GetAll", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            } catch (Exception ex) {
                await _salClient.PublishResultAsync(SalError.ToDto(ex), commandContext);
            }
        }

        public JSchema GetCommandSchema(string commandName) {
            // "Limit" may be an integer or null and is not required. 1000 is only declared as the
            // schema's default value.
            return new JSchema() {
                Type = JSchemaType.Object,
                Properties = {
                    ["Limit"] = new JSchema { Type = JSchemaType.Integer | JSchemaType.Null, Default = 1000 }
                }
            };
        }

        /// <summary>
        /// An empty schema places no constraint on the result, so any JSON value matches it.
        /// </summary>
        public JSchema GetResultSchema(string commandName) {
            return new JSchema();
        }

    }
}
