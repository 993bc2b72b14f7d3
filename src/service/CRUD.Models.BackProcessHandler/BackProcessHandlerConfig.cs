/*
 * Declares the model settings for back-process handler records as a single static ModelConfig.
 * They cover the table, the service type, a long key named Id, and the "Simple" repository type.
 * They also list the validated properties and the handler operations exposed. Two string
 * properties carry a naming pattern. Two JArray properties, CommandDto and ResultDto, have nested
 * property lists. Those lists mirror the fields of a property definition itself: name, type,
 * required flag, enums, pattern, min, max and length limits, each with its own error message. A
 * nested Properties array allows deeper levels.
 */
using CRUD.Core.Settings;

namespace CRUD.Models.BackProcessHandler
{
    /// <summary>
    /// Holds no state except the Value field. Code that needs this model's schema reads that one
    /// shared instance.
    /// </summary>
    public static class BackProcessHandlerConfig
    {
        /// <summary>
        /// Layer, ServiceType, CommandName, ProcessName, HandlerType, SaveCompleted and SaveManual
        /// are required. Priority, CommandDto and ResultDto are optional. The pattern on
        /// ServiceType and CommandName requires a leading letter, then one or more letters, digits
        /// or dots, then a final character that is not a dot. That makes three characters the
        /// minimum. For example, "Orders.Add" matches. "Orders." fails on its final dot, and "ab"
        /// fails for being too short. Unlike BenchRecord, the 14 handlers include the list variants
        /// AddList, DeleteList, GetList and UpdateList.
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig()
        {
            Name = "BackProcessHandler",
            Table = "generic.back_process_handlers",
            ServiceType = "BackProcessHandlers",
            KeyName = "Id",
            KeyType = "long",
            Type = "Simple",
            Properties = new SAL.Schema.PropertyConfig[]
            {
                new SAL.Schema.PropertyConfig { Name = "Layer",                         Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = true},
                new SAL.Schema.PropertyConfig { Name = "ServiceType",                   Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = true, Pattern = @"^[a-zA-Z][a-zA-Z\d\.]+[^\.]$" },
                new SAL.Schema.PropertyConfig { Name = "CommandName",                   Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = true, Pattern = @"^[a-zA-Z][a-zA-Z\d\.]+[^\.]$" },
                new SAL.Schema.PropertyConfig { Name = "ProcessName",                   Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = true},
                new SAL.Schema.PropertyConfig { Name = "Priority",                      Type = "int?",                                  Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                new SAL.Schema.PropertyConfig { Name = "HandlerType",                   Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = true},
                new SAL.Schema.PropertyConfig { Name = "SaveCompleted",                 Type = "bool",                                  Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = true},
                new SAL.Schema.PropertyConfig { Name = "SaveManual",                    Type = "bool",                                  Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = true},
                new SAL.Schema.PropertyConfig { Name = "CommandDto",                    Type = "JArray",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false, Properties = new SAL.Schema.PropertyConfig[]{
                                                                                                new SAL.Schema.PropertyConfig { Name = "Name",                  Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = true},
                                                                                                new SAL.Schema.PropertyConfig { Name = "Type",                  Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = true},
                                                                                                new SAL.Schema.PropertyConfig { Name = "IsRequired",            Type = "bool",                                  Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "Enums",                 Type = "JArray",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "Pattern",               Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "PatternErrorMessage",   Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "Min",                   Type = "int?",                                  Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "MinErrorMessage",       Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "Max",                   Type = "int?",                                  Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "MaxErrorMessage",       Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "MinLength",             Type = "int?",                                  Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "MinLengthErrorMessage", Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "MaxLength",             Type = "int?",                                  Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "MaxLengthErrorMessage", Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "Properties",            Type = "JArray",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                }},
                new SAL.Schema.PropertyConfig { Name = "ResultDto",                    Type = "JArray",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false, Properties = new SAL.Schema.PropertyConfig[]{
                                                                                                new SAL.Schema.PropertyConfig { Name = "Name",                  Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = true},
                                                                                                new SAL.Schema.PropertyConfig { Name = "Type",                  Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = true},
                                                                                                new SAL.Schema.PropertyConfig { Name = "IsRequired",            Type = "bool",                                  Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "Enums",                 Type = "JArray",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "Pattern",               Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "PatternErrorMessage",   Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "Min",                   Type = "int?",                                  Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "MinErrorMessage",       Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "Max",                   Type = "int?",                                  Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "MaxErrorMessage",       Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "MinLength",             Type = "int?",                                  Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "MinLengthErrorMessage", Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "MaxLength",             Type = "int?",                                  Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "MaxLengthErrorMessage", Type = "string",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                new SAL.Schema.PropertyConfig { Name = "Properties",            Type = "JArray",                                Min = null, Max = null, MinLength = null, MaxLength = null, IsRequired = false},
                                                                                                }}
            },
            Handlers = new string[] { "Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config" }
        };
    }
}
