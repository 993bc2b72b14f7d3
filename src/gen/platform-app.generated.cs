/*
 * Routes five CRUDModels commands (QueryFilterFirst, QueryFilterSingle, Update, UpdateList,
 * Config) to the runtime service registered as CRUDModel, and declares the static model
 * description and the entity for the back_process_handlers table. Each handler follows one path:
 * the inherited ValidateCommand check, a lookup of the service through ICRUDServiceManager,
 * ExecuteAsync with the handler's own operation name, then PublishResultAsync of the returned data
 * with status "Success". An exception anywhere on that path is turned into a "Fatal" error DTO and
 * published through the same ISalClient instead of leaving the try block. GetCommandSchema
 * describes the JSON each command accepts, and GetResultSchema returns an empty schema.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ELTATIX.Common;

using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Validation;
using SAL.CRUD.Core.Settings;
using SAL.CRUD.Core.Syntax.Common;
using SAL.Infrastructure;

using Autofac;

using Microsoft.EntityFrameworkCore;

namespace CRUD.CRUDModel
{
    /// <summary>
    /// The attribute binds this handler to the command name CRUDModels.QueryFilterFirst. The
    /// constructor gives the base class the same client plus CRUDModelConfig.Value.
    /// </summary>
    [SalCommandName("CRUDModels.QueryFilterFirst")]
    public class CRUDModelQueryFilterFirstCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        /// <summary>
        /// The service is fetched on each Handle call rather than held here, so this handler keeps
        /// no reference to it between commands.
        /// </summary>
        private readonly ICRUDServiceManager _manager;
        /// <summary>
        /// This is kept apart from the copy passed to the base constructor. It publishes both the
        /// success result and the error result.
        /// </summary>
        private readonly ISalClient _salClient;

        public CRUDModelQueryFilterFirstCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, CRUDModelConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// The result comes entirely from the CRUDModel service. This method only checks the
        /// command first and publishes whatever comes back, or the error.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // When validation returns false, the block is skipped and this method publishes
                // nothing itself. The operation name here is the same one given to ExecuteAsync
                // below.
                if (await ValidateCommand("QueryFilterFirst", command, commandContext))
                {
                    // A missing service becomes a SalError with code ModelNotLoaded, which the
                    // catch below publishes as a Fatal error.
                    var service = _manager.GetService("CRUDModel") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'CRUDModel' не загружена в рантайме");
                    // The whole command JObject is passed through unchanged, including any keys
                    // the schema does not describe.
                    var data = await service.ExecuteAsync("QueryFilterFirst", command);
                    await _salClient.PublishResultAsync(data, "Success", commandContext);
                }
            }
            catch (Exception e)
            {
                // Failures from validation, lookup, execution and the success publish all end up
                // here and go out as one Fatal DTO. This call uses the overload without a status
                // string.
                await _salClient.PublishResultAsync(SalError.ToDto(e, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Filter is an object or null, with Operator "And" (default) or "Or" and a Conditions
        /// array. Default is a boolean or null, defaulting to false. OrderBy, when not null, must
        /// carry both Name and Desc. No AdditionalProperties limit is set, so other top-level keys
        /// are not rejected.
        /// </summary>
        public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema()
            {
                Type = Newtonsoft.Json.Schema.JSchemaType.Object,
                Properties = {
            ["Filter"] = new Newtonsoft.Json.Schema.JSchema()
            {
                Type = Newtonsoft.Json.Schema.JSchemaType.Object | Newtonsoft.Json.Schema.JSchemaType.Null,
                Properties = {
    ["Operator"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.String,
        Default = "And",
        Enum = {
    "And",
    "Or"
}
    }
    ,    ["Conditions"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.Array,
        Items = {
    new Newtonsoft.Json.Schema.JSchema()
    {
        // Each condition must fit at least one of two shapes: a leaf comparison or a nested group
        // with its own Operator and Conditions. Neither shape lists required keys, so even {}
        // passes. The nested group's Conditions array has no item schema, so conditions below the
        // first level are not checked here.
        Type = Newtonsoft.Json.Schema.JSchemaType.Object,
        AnyOf = {
    new Newtonsoft.Json.Schema.JSchema()
    {
        // In the leaf comparison, Name and Type default to Id and long, Compare is one of 27
        // operators defaulting to Equal, and Value may be any JSON type. Defaults are schema
        // annotations, so a condition that omits Type still passes this branch.
        Type = Newtonsoft.Json.Schema.JSchemaType.Object,
        Properties = {
    ["Name"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.String,
        Default = "Id"
    }
    ,    ["Type"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.String,
        Default = "long"
    }
    ,    ["Compare"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.String,
        Default = "Equal",
        Enum = {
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
    }
    ,    ["Value"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.String | Newtonsoft.Json.Schema.JSchemaType.Integer | Newtonsoft.Json.Schema.JSchemaType.Number | Newtonsoft.Json.Schema.JSchemaType.Boolean | Newtonsoft.Json.Schema.JSchemaType.Array | Newtonsoft.Json.Schema.JSchemaType.Object | Newtonsoft.Json.Schema.JSchemaType.Null,
        Default = 1
    }
}
    }
    ,    new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.Object,
        Properties = {
    ["Operator"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.String,
        Default = "And",
        Enum = {
    "And",
    "Or"
}
    }
    ,    ["Conditions"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.Array
    }
}
    }
}
    }
}
    }
}
    }
    ,    ["Default"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.Boolean | Newtonsoft.Json.Schema.JSchemaType.Null,
        Default = false
    }
    ,    ["OrderBy"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.Object | Newtonsoft.Json.Schema.JSchemaType.Null,
        Required = {
    "Name",
    "Desc"
},
        Properties = {
    ["Name"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.String,
        Default = "Id"
    }
    ,    ["Desc"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.Boolean,
        Default = true
    }
}
    }
}
            };
        }

        /// <summary>
        /// An empty JSchema sets no constraints, so any result JSON fits it.
        /// </summary>
        public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema();
        }
    }

}

namespace CRUD.CRUDModel
{
    /// <summary>
    /// The attribute binds this handler to CRUDModels.QueryFilterSingle. Apart from that name and
    /// the operation string, it takes the same path as the QueryFilterFirst handler.
    /// </summary>
    [SalCommandName("CRUDModels.QueryFilterSingle")]
    public class CRUDModelQueryFilterSingleCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        /// <summary>
        /// The service is looked up on each Handle call, not cached.
        /// </summary>
        private readonly ICRUDServiceManager _manager;
        /// <summary>
        /// This client publishes both outcomes of Handle.
        /// </summary>
        private readonly ISalClient _salClient;

        public CRUDModelQueryFilterSingleCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, CRUDModelConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// The returned data comes from the service's QueryFilterSingle operation and is published
        /// with status "Success".
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // A false result skips execution, and this method then publishes nothing.
                if (await ValidateCommand("QueryFilterSingle", command, commandContext))
                {
                    // A null lookup throws ModelNotLoaded, which is caught below and published as
                    // Fatal.
                    var service = _manager.GetService("CRUDModel") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'CRUDModel' не загружена в рантайме");
                    var data = await service.ExecuteAsync("QueryFilterSingle", command);
                    await _salClient.PublishResultAsync(data, "Success", commandContext);
                }
            }
            catch (Exception e)
            {
                // Any exception from the try block is reported as a Fatal DTO instead of
                // propagating.
                await _salClient.PublishResultAsync(SalError.ToDto(e, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// This schema has Filter and Default only, and no OrderBy entry. Because
        /// AdditionalProperties is not restricted, an OrderBy key is simply not described rather
        /// than rejected.
        /// </summary>
        public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema()
            {
                Type = Newtonsoft.Json.Schema.JSchemaType.Object,
                Properties = {
            ["Filter"] = new Newtonsoft.Json.Schema.JSchema()
            {
                Type = Newtonsoft.Json.Schema.JSchemaType.Object | Newtonsoft.Json.Schema.JSchemaType.Null,
                Properties = {
    ["Operator"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.String,
        Default = "And",
        Enum = {
    "And",
    "Or"
}
    }
    ,    ["Conditions"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.Array,
        Items = {
    new Newtonsoft.Json.Schema.JSchema()
    {
        // The two condition shapes match those of QueryFilterFirst. With no required keys on
        // either branch, any object satisfies the anyOf.
        Type = Newtonsoft.Json.Schema.JSchemaType.Object,
        AnyOf = {
    new Newtonsoft.Json.Schema.JSchema()
    {
        // This is the leaf shape: Compare takes one of 27 operator names, and Value accepts every
        // JSON type, including arrays for operators such as In or Between.
        Type = Newtonsoft.Json.Schema.JSchemaType.Object,
        Properties = {
    ["Name"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.String,
        Default = "Id"
    }
    ,    ["Type"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.String,
        Default = "long"
    }
    ,    ["Compare"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.String,
        Default = "Equal",
        Enum = {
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
    }
    ,    ["Value"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.String | Newtonsoft.Json.Schema.JSchemaType.Integer | Newtonsoft.Json.Schema.JSchemaType.Number | Newtonsoft.Json.Schema.JSchemaType.Boolean | Newtonsoft.Json.Schema.JSchemaType.Array | Newtonsoft.Json.Schema.JSchemaType.Object | Newtonsoft.Json.Schema.JSchemaType.Null,
        Default = 1
    }
}
    }
    ,    new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.Object,
        Properties = {
    ["Operator"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.String,
        Default = "And",
        Enum = {
    "And",
    "Or"
}
    }
    ,    ["Conditions"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.Array
    }
}
    }
}
    }
}
    }
}
    }
    ,    ["Default"] = new Newtonsoft.Json.Schema.JSchema()
    {
        Type = Newtonsoft.Json.Schema.JSchemaType.Boolean | Newtonsoft.Json.Schema.JSchemaType.Null,
        Default = false
    }
}
            };
        }

        /// <summary>
        /// The empty schema places no limits on the published result.
        /// </summary>
        public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema();
        }
    }

}

namespace CRUD.CRUDModel
{
    /// <summary>
    /// The attribute binds this handler to CRUDModels.Update. It validates, runs the service's
    /// Update operation, and publishes the outcome.
    /// </summary>
    [SalCommandName("CRUDModels.Update")]
    public class CRUDModelUpdateCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        /// <summary>
        /// The manager is queried per call for the CRUDModel service.
        /// </summary>
        private readonly ICRUDServiceManager _manager;
        /// <summary>
        /// This client publishes both the success data and the error DTO.
        /// </summary>
        private readonly ISalClient _salClient;

        public CRUDModelUpdateCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, CRUDModelConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Data returned by the service's Update operation is published with status "Success". A
        /// failure at any step is published as Fatal.
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // On a false result, no update runs and nothing is published by this method.
                if (await ValidateCommand("Update", command, commandContext))
                {
                    // An unregistered model raises ModelNotLoaded, which the catch publishes.
                    var service = _manager.GetService("CRUDModel") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'CRUDModel' не загружена в рантайме");
                    var data = await service.ExecuteAsync("Update", command);
                    await _salClient.PublishResultAsync(data, "Success", commandContext);
                }
            }
            catch (Exception e)
            {
                // Errors go to the same command context as success results would.
                await _salClient.PublishResultAsync(SalError.ToDto(e, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Model is described by the schema SyntaxHelper builds from the inherited _config. Its
        /// shape therefore follows the model configuration, not a literal written here.
        /// </summary>
        public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema()
            {
                Type = Newtonsoft.Json.Schema.JSchemaType.Object,
                Properties = {
            ["Model"] = SyntaxHelper.GetJSchema(_config, true)
}
            };
        }

        /// <summary>
        /// No result constraints are declared.
        /// </summary>
        public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema();
        }
    }

}

namespace CRUD.CRUDModel
{
    /// <summary>
    /// The attribute binds this handler to CRUDModels.UpdateList, the list form of Update.
    /// </summary>
    [SalCommandName("CRUDModels.UpdateList")]
    public class CRUDModelUpdateListCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        /// <summary>
        /// The service is resolved on each Handle call.
        /// </summary>
        private readonly ICRUDServiceManager _manager;
        /// <summary>
        /// This client publishes both the result and any error.
        /// </summary>
        private readonly ISalClient _salClient;

        public CRUDModelUpdateListCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, CRUDModelConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// The full command, including the Models array, goes to the service's UpdateList
        /// operation. Its return value is published as "Success".
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // Validation failure skips the service call.
                if (await ValidateCommand("UpdateList", command, commandContext))
                {
                    // A missing service throws ModelNotLoaded, which is caught and published as
                    // Fatal.
                    var service = _manager.GetService("CRUDModel") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'CRUDModel' не загружена в рантайме");
                    var data = await service.ExecuteAsync("UpdateList", command);
                    await _salClient.PublishResultAsync(data, "Success", commandContext);
                }
            }
            catch (Exception e)
            {
                // A failure in any part of the batch is reported as one Fatal DTO.
                await _salClient.PublishResultAsync(SalError.ToDto(e, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// Models is an array whose items each use the same generated model schema as Update's
        /// Model. No MinItems is set, so an empty array passes.
        /// </summary>
        public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema()
            {
                Type = Newtonsoft.Json.Schema.JSchemaType.Object,
                Properties = {
            ["Models"] = new Newtonsoft.Json.Schema.JSchema()
            {
                Type = Newtonsoft.Json.Schema.JSchemaType.Array,
                Items = {
    SyntaxHelper.GetJSchema(_config, true)
}
            }
}
            };
        }

        /// <summary>
        /// The empty schema accepts any result.
        /// </summary>
        public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema();
        }
    }

}

namespace CRUD.CRUDModel
{
    /// <summary>
    /// The attribute binds this handler to CRUDModels.Config. It runs the service's Config
    /// operation and needs no command fields.
    /// </summary>
    [SalCommandName("CRUDModels.Config")]
    public class CRUDModelConfigCommandHandler : BaseModelValidation, ICommonCommandHandler2
    {
        /// <summary>
        /// The service is fetched per call.
        /// </summary>
        private readonly ICRUDServiceManager _manager;
        /// <summary>
        /// This client publishes the result or the error.
        /// </summary>
        private readonly ISalClient _salClient;

        public CRUDModelConfigCommandHandler(ICRUDServiceManager manager, ISalClient salClient)
            : base(salClient, CRUDModelConfig.Value)
        {
            _manager = manager;
            _salClient = salClient;
        }

        /// <summary>
        /// Whatever the service's Config operation returns is published as "Success".
        /// </summary>
        public async Task Handle(JObject command, CommandContext commandContext, ExecutingContext executingContext)
        {
            try
            {
                // If validation fails, the Config operation is not run.
                if (await ValidateCommand("Config", command, commandContext))
                {
                    // A null service leads to a published ModelNotLoaded Fatal error.
                    var service = _manager.GetService("CRUDModel") ?? throw SalError.CreateException("ModelNotLoaded", "CRUD-модель 'CRUDModel' не загружена в рантайме");
                    var data = await service.ExecuteAsync("Config", command);
                    await _salClient.PublishResultAsync(data, "Success", commandContext);
                }
            }
            catch (Exception e)
            {
                // Errors are converted with SalError.ToDto and published.
                await _salClient.PublishResultAsync(SalError.ToDto(e, "Fatal"), commandContext);
            }
        }

        /// <summary>
        /// The schema requires only that the command be a JSON object. No properties are named, so
        /// any keys pass.
        /// </summary>
        public Newtonsoft.Json.Schema.JSchema GetCommandSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema()
            {
                Type = Newtonsoft.Json.Schema.JSchemaType.Object
            };
        }

        /// <summary>
        /// The result shape is left unconstrained.
        /// </summary>
        public Newtonsoft.Json.Schema.JSchema GetResultSchema(string commandName)
        {
            return new Newtonsoft.Json.Schema.JSchema();
        }
    }

}

namespace CRUD.BackProcessHandler
{
    /// <summary>
    /// This is the static model description for BackProcessHandler. It maps the model to the table
    /// generic.back_process_handlers, with key Id of type long and the model type "Simple".
    /// </summary>
    public static class BackProcessHandlerConfig
    {
        /// <summary>
        /// ServiceType and CommandName share one pattern: a letter, then one or more letters,
        /// digits or dots, then any final character except a dot, so at least three characters.
        /// "Crud.Get" matches, "Ab" is too short, and "Crud." fails on its trailing dot. CommandDto
        /// and ResultDto are JArrays whose items need Name and Type, plus optional limits, error
        /// messages and nested Properties. Handlers lists 14 operation names.
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig()
        {
            Name = "BackProcessHandler",
            Table = "generic.back_process_handlers",
            ServiceType = "BackProcessHandlers",
            KeyName = "Id",
            KeyType = "long",
            Type = "Simple",
            Properties = new SAL.API.Schema.PropertyConfig[]{new SAL.API.Schema.PropertyConfig(){Name = "Layer", Type = "string", IsRequired = true}, new SAL.API.Schema.PropertyConfig(){Name = "ServiceType", Type = "string", IsRequired = true, Pattern = "^[a-zA-Z][a-zA-Z\\d\\.]+[^\\.]$"}, new SAL.API.Schema.PropertyConfig(){Name = "CommandName", Type = "string", IsRequired = true, Pattern = "^[a-zA-Z][a-zA-Z\\d\\.]+[^\\.]$"}, new SAL.API.Schema.PropertyConfig(){Name = "ProcessName", Type = "string", IsRequired = true}, new SAL.API.Schema.PropertyConfig(){Name = "Priority", Type = "int?"}, new SAL.API.Schema.PropertyConfig(){Name = "HandlerType", Type = "string", IsRequired = true}, new SAL.API.Schema.PropertyConfig(){Name = "NextProcess", Type = "long?"}, new SAL.API.Schema.PropertyConfig(){Name = "SaveCompleted", Type = "bool", IsRequired = true}, new SAL.API.Schema.PropertyConfig(){Name = "SaveManual", Type = "bool", IsRequired = true}, new SAL.API.Schema.PropertyConfig(){Name = "CommandDto", Type = "JArray", Properties = new SAL.API.Schema.PropertyConfig[]{new SAL.API.Schema.PropertyConfig(){Name = "Name", Type = "string", IsRequired = true}, new SAL.API.Schema.PropertyConfig(){Name = "Type", Type = "string", IsRequired = true}, new SAL.API.Schema.PropertyConfig(){Name = "IsRequired", Type = "bool"}, new SAL.API.Schema.PropertyConfig(){Name = "Enums", Type = "JArray"}, new SAL.API.Schema.PropertyConfig(){Name = "Pattern", Type = "string"}, new SAL.API.Schema.PropertyConfig(){Name = "PatternErrorMessage", Type = "string"}, new SAL.API.Schema.PropertyConfig(){Name = "Min", Type = "int?"}, new SAL.API.Schema.PropertyConfig(){Name = "MinErrorMessage", Type = "string"}, new SAL.API.Schema.PropertyConfig(){Name = "Max", Type = "int?"}, new SAL.API.Schema.PropertyConfig(){Name = "MaxErrorMessage", Type = "string"}, new SAL.API.Schema.PropertyConfig(){Name = "MinLength", Type = "int?"}, new SAL.API.Schema.PropertyConfig(){Name = "MinLengthErrorMessage", Type = "string"}, new SAL.API.Schema.PropertyConfig(){Name = "MaxLength", Type = "int?"}, new SAL.API.Schema.PropertyConfig(){Name = "MaxLengthErrorMessage", Type = "string"}, new SAL.API.Schema.PropertyConfig(){Name = "Properties", Type = "JArray"}}}, new SAL.API.Schema.PropertyConfig(){Name = "ResultDto", Type = "JArray", Properties = new SAL.API.Schema.PropertyConfig[]{new SAL.API.Schema.PropertyConfig(){Name = "Name", Type = "string", IsRequired = true}, new SAL.API.Schema.PropertyConfig(){Name = "Type", Type = "string", IsRequired = true}, new SAL.API.Schema.PropertyConfig(){Name = "IsRequired", Type = "bool"}, new SAL.API.Schema.PropertyConfig(){Name = "Enums", Type = "JArray"}, new SAL.API.Schema.PropertyConfig(){Name = "Pattern", Type = "string"}, new SAL.API.Schema.PropertyConfig(){Name = "PatternErrorMessage", Type = "string"}, new SAL.API.Schema.PropertyConfig(){Name = "Min", Type = "int?"}, new SAL.API.Schema.PropertyConfig(){Name = "MinErrorMessage", Type = "string"}, new SAL.API.Schema.PropertyConfig(){Name = "Max", Type = "int?"}, new SAL.API.Schema.PropertyConfig(){Name = "MaxErrorMessage", Type = "string"}, new SAL.API.Schema.PropertyConfig(){Name = "MinLength", Type = "int?"}, new SAL.API.Schema.PropertyConfig(){Name = "MinLengthErrorMessage", Type = "string"}, new SAL.API.Schema.PropertyConfig(){Name = "MaxLength", Type = "int?"}, new SAL.API.Schema.PropertyConfig(){Name = "MaxLengthErrorMessage", Type = "string"}, new SAL.API.Schema.PropertyConfig(){Name = "Properties", Type = "JArray"}}}},
            Handlers = new string[]{"Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config"}
        };
    }

    /// <summary>
    /// This is the row shape for the table. Property names and types mirror the Properties of
    /// BackProcessHandlerConfig.Value, and Id matches its KeyName and KeyType.
    /// </summary>
    public class BackProcessHandlerEntity : IEntity<long>
    {
        /// <summary>
        /// This key is the long value named by KeyName "Id" in the config.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Layer is marked IsRequired in the config, with no pattern.
        /// </summary>
        public string Layer { get; set; }

        /// <summary>
        /// The config requires ServiceType and restricts it to the dotted-name pattern, for example
        /// "Crud.Get".
        /// </summary>
        public string ServiceType { get; set; }

        /// <summary>
        /// CommandName uses the same required dotted-name pattern as ServiceType.
        /// </summary>
        public string CommandName { get; set; }

        /// <summary>
        /// ProcessName is required with no pattern, so any non-missing string is accepted.
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// Priority is declared "int?" in the config and is not required, so a row may leave it
        /// null.
        /// </summary>
        public int? Priority { get; set; }

        /// <summary>
        /// HandlerType is a required string with no enum or pattern in the config.
        /// </summary>
        public string HandlerType { get; set; }

        /// <summary>
        /// NextProcess is optional and typed "long?", so it may be null.
        /// </summary>
        public long? NextProcess { get; set; }

        /// <summary>
        /// SaveCompleted is a required non-nullable bool, so it is false unless set.
        /// </summary>
        public bool SaveCompleted { get; set; }

        /// <summary>
        /// SaveManual is required and bool, defaulting to false like SaveCompleted.
        /// </summary>
        public bool SaveManual { get; set; }

        /// <summary>
        /// CommandDto holds field descriptors, each with a required Name and Type and optional
        /// IsRequired, Enums, Pattern, Min, Max, MinLength and MaxLength, each limit with its own
        /// message. Properties nests more descriptors as a JArray.
        /// </summary>
        public Newtonsoft.Json.Linq.JArray CommandDto { get; set; }

        /// <summary>
        /// ResultDto uses the same descriptor layout as CommandDto.
        /// </summary>
        public Newtonsoft.Json.Linq.JArray ResultDto { get; set; }
    }

}
