/*
 * Four command handlers for the Artifact CRUD model, registered as Artifacts.QueryFilter,
 * Artifacts.QueryFilterFirst, Artifacts.QueryFilterSingle and Artifacts.Config. Each one validates
 * the incoming JSON command through its base class against ArtifactConfig.Value. It then fetches
 * the Artifact service from the CRUD service manager, runs the operation of the same name and
 * publishes the result with status Success through the SAL client. Any exception on that path is
 * turned into an error DTO marked Fatal and published instead. Each handler also builds a JSON
 * schema for the commands it accepts and leaves its result schema open.
 */
namespace CRUD.Artifact
{
    using System;
    using System.Net.Http;
    using System.Text.Json;
    using SAL.API;
    using SAL.API.Schema;
    using SAL.CRUD.Core;
    using SAL.CRUD.Core.Definitions;
    using SAL.CRUD.Core.Implementations.Validation;
    using SAL.Infrastructure;
    using Newtonsoft.Json.Linq;
    using ELTATIX.Common;

    /// <summary>
    /// The attribute value is the public command name that this handler answers to. The operation
    /// string used inside Handle is shorter ("QueryFilter"), so keep the two in step when renaming
    /// either.
    /// </summary>
    [SalCommandName("Artifacts.QueryFilter")]
    public class ArtifactQueryFilterCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        /// <summary>
        /// The same ISalClient is passed to the base validator and kept here for publishing, so
        /// validation and results go through one client. ArtifactConfig.Value is the model
        /// description that ValidateCommand checks against.
        /// </summary>
        public ArtifactQueryFilterCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, ArtifactConfig.Value) { _manager = manager; _salClient = salClient; }

        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        /// <summary>
        /// Runs validation, service lookup, execution and publishing in that order inside a single
        /// try. A failure at any step therefore ends in one Fatal publish rather than escaping to
        /// the caller. Only an exception thrown by the error publish itself leaves this method.
        /// </summary>
        public async System.Threading.Tasks.Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // When validation returns false this handler publishes nothing at all. Any report
                // of the rejected command is left to ValidateCommand.
                if (await ValidateCommand("QueryFilter", command, commandContext))
                {
                    // The null-coalescing throw turns a missing "Artifact" service into a
                    // ModelNotLoaded exception whose message names the model. The catch below then
                    // publishes it as a Fatal error instead of letting a null reference occur on
                    // the next line.
                    var service = _manager.GetService("Artifact") ?? throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель 'Artifact' не загружена в рантайме");
                    // The operation name passed here must match the one given to ValidateCommand.
                    // Otherwise a command checked for one operation would run as another.
                    var result = await service.ExecuteAsync("QueryFilter", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                // SalError.ToDto wraps the exception under the Fatal label, and that DTO is
                // published without the Success status used for normal results. The client is told
                // about a failure instead of receiving no reply.
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Describes the QueryFilter command. Filter is an object or null holding an Operator (And
        /// or Or, default And) and a Conditions array. Each condition matches either a leaf with
        /// Name, Type, Compare and Value, or a nested group with its own Operator and Conditions.
        /// Nested group conditions are only required to be an array; their items carry no item
        /// schema, so deeper levels are not shape-checked. Limit defaults to 10 and Offset to 0.
        /// OrderBy may be null, but when given as an object both Name and Desc are required.
        /// </summary>
        public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object,Properties = {["Filter"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object | Newtonsoft.Json.Schema.JSchemaType.Null,Properties = {["Operator"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="And",Enum = {"And","Or"}},["Conditions"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Array,Items = {new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object,AnyOf = {new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object,Properties = {["Name"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="Id"},["Type"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="long"},["Compare"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="Equal",Enum = {"Equal","NotEqual","LessThan","LessThanOrEqual","GreaterThan","GreaterThanOrEqual","StartsWith","Contains","EndsWith","NotStartsWith","NotContains","NotEndsWith","Regex","NotRegex","RegexCase","NotRegexCase","In","NotIn","IsNull","IsNotNull","Between","NotBetween","JsonIn","JsonNotIn","JsonPath","JsonArrayIn","JsonArrayNotIn"}},["Value"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String | Newtonsoft.Json.Schema.JSchemaType.Number | Newtonsoft.Json.Schema.JSchemaType.Integer | Newtonsoft.Json.Schema.JSchemaType.Boolean | Newtonsoft.Json.Schema.JSchemaType.Object | Newtonsoft.Json.Schema.JSchemaType.Array | Newtonsoft.Json.Schema.JSchemaType.Null,Default=1}}},new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object,Properties = {["Operator"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="And",Enum = {"And","Or"}},["Conditions"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Array}}}}}}}}},["Limit"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Integer | Newtonsoft.Json.Schema.JSchemaType.Null,Default=10},["Offset"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Integer | Newtonsoft.Json.Schema.JSchemaType.Null,Default=0},["OrderBy"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object | Newtonsoft.Json.Schema.JSchemaType.Null,Required = {"Name", "Desc"},Properties = {["Name"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="Id"},["Desc"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Boolean,Default=true}}}}};
        }

        /// <summary>
        /// An empty JSchema places no constraints, so any JSON result is accepted by this schema.
        /// </summary>
        public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema();
        }
    }

    /// <summary>
    /// Same flow as the QueryFilter handler, but it runs the QueryFilterFirst operation. Its schema
    /// swaps Limit and Offset for a Default flag.
    /// </summary>
    [SalCommandName("Artifacts.QueryFilterFirst")]
    public class ArtifactQueryFilterFirstCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        public ArtifactQueryFilterFirstCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, ArtifactConfig.Value) { _manager = manager; _salClient = salClient; }

        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public async System.Threading.Tasks.Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("QueryFilterFirst", command, commandContext))
                {
                    var service = _manager.GetService("Artifact") ?? throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель 'Artifact' не загружена в рантайме");
                    var result = await service.ExecuteAsync("QueryFilterFirst", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
        {
            // Filter and OrderBy use the same shape as in QueryFilter. The added Default property
            // is a boolean or null with default false, and no Limit or Offset is offered. For
            // example, {"Filter":{"Conditions":[{"Name":"Id","Compare":"Equal","Value":1}]}} fits
            // this schema.
            return new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object,Properties = {["Filter"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object | Newtonsoft.Json.Schema.JSchemaType.Null,Properties = {["Operator"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="And",Enum = {"And","Or"}},["Conditions"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Array,Items = {new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object,AnyOf = {new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object,Properties = {["Name"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="Id"},["Type"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="long"},["Compare"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="Equal",Enum = {"Equal","NotEqual","LessThan","LessThanOrEqual","GreaterThan","GreaterThanOrEqual","StartsWith","Contains","EndsWith","NotStartsWith","NotContains","NotEndsWith","Regex","NotRegex","RegexCase","NotRegexCase","In","NotIn","IsNull","IsNotNull","Between","NotBetween","JsonIn","JsonNotIn","JsonPath","JsonArrayIn","JsonArrayNotIn"}},["Value"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String | Newtonsoft.Json.Schema.JSchemaType.Number | Newtonsoft.Json.Schema.JSchemaType.Integer | Newtonsoft.Json.Schema.JSchemaType.Boolean | Newtonsoft.Json.Schema.JSchemaType.Object | Newtonsoft.Json.Schema.JSchemaType.Array | Newtonsoft.Json.Schema.JSchemaType.Null,Default=1}}},new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object,Properties = {["Operator"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="And",Enum = {"And","Or"}},["Conditions"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Array}}}}}}}}},["Default"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Boolean | Newtonsoft.Json.Schema.JSchemaType.Null,Default=false},["OrderBy"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object | Newtonsoft.Json.Schema.JSchemaType.Null,Required = {"Name", "Desc"},Properties = {["Name"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="Id"},["Desc"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Boolean,Default=true}}}}};
        }

        public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema();
        }
    }

    /// <summary>
    /// Same flow again for the QueryFilterSingle operation. Its schema has only Filter and Default
    /// and offers no OrderBy.
    /// </summary>
    [SalCommandName("Artifacts.QueryFilterSingle")]
    public class ArtifactQueryFilterSingleCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        public ArtifactQueryFilterSingleCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, ArtifactConfig.Value) { _manager = manager; _salClient = salClient; }

        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public async System.Threading.Tasks.Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("QueryFilterSingle", command, commandContext))
                {
                    var service = _manager.GetService("Artifact") ?? throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель 'Artifact' не загружена в рантайме");
                    var result = await service.ExecuteAsync("QueryFilterSingle", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
        {
            // Filter matches the QueryFilter shape, and Default is a boolean or null with default
            // false. No Limit, Offset or OrderBy properties are declared.
            return new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object,Properties = {["Filter"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object | Newtonsoft.Json.Schema.JSchemaType.Null,Properties = {["Operator"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="And",Enum = {"And","Or"}},["Conditions"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Array,Items = {new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object,AnyOf = {new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object,Properties = {["Name"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="Id"},["Type"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="long"},["Compare"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="Equal",Enum = {"Equal","NotEqual","LessThan","LessThanOrEqual","GreaterThan","GreaterThanOrEqual","StartsWith","Contains","EndsWith","NotStartsWith","NotContains","NotEndsWith","Regex","NotRegex","RegexCase","NotRegexCase","In","NotIn","IsNull","IsNotNull","Between","NotBetween","JsonIn","JsonNotIn","JsonPath","JsonArrayIn","JsonArrayNotIn"}},["Value"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String | Newtonsoft.Json.Schema.JSchemaType.Number | Newtonsoft.Json.Schema.JSchemaType.Integer | Newtonsoft.Json.Schema.JSchemaType.Boolean | Newtonsoft.Json.Schema.JSchemaType.Object | Newtonsoft.Json.Schema.JSchemaType.Array | Newtonsoft.Json.Schema.JSchemaType.Null,Default=1}}},new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object,Properties = {["Operator"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.String,Default="And",Enum = {"And","Or"}},["Conditions"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Array}}}}}}}}},["Default"]=new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Boolean | Newtonsoft.Json.Schema.JSchemaType.Null,Default=false}}};
        }

        public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema();
        }
    }

    /// <summary>
    /// Handles Artifacts.Config by running the Config operation on the Artifact service, with the
    /// same validation and error publishing as the query handlers.
    /// </summary>
    [SalCommandName("Artifacts.Config")]
    public class ArtifactConfigCommandHandler : BaseModelValidation, ICommonCommandHandler2, ICommandSchemeCreator
    {
        public ArtifactConfigCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, ArtifactConfig.Value) { _manager = manager; _salClient = salClient; }

        private readonly ICRUDServiceManager _manager;
        private readonly ISalClient _salClient;

        public async System.Threading.Tasks.Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                if (await ValidateCommand("Config", command, commandContext))
                {
                    var service = _manager.GetService("Artifact") ?? throw SalError.CreateException("ModelNotLoaded", $"CRUD-модель 'Artifact' не загружена в рантайме");
                    var result = await service.ExecuteAsync("Config", command);
                    await _salClient.PublishResultAsync(result, "Success", commandContext);
                }
            }
            catch (Exception ex)
            {
                await _salClient.PublishResultAsync(SalError.ToDto(ex, "Fatal"), commandContext);
            }
        }

        public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
        {
            // Any JSON object is accepted, since no properties are declared for the Config
            // command.
            return new Newtonsoft.Json.Schema.JSchema { Type = Newtonsoft.Json.Schema.JSchemaType.Object };
        }

        public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema();
        }
    }
}
