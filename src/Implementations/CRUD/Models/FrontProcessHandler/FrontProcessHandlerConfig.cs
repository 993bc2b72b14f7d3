/*
 * Declares the schema of front process handler records for the CRUD layer: a long Id key, plain
 * columns for layer, method, version and process, and three JArray columns whose items are
 * described by nested property lists. The Handlers set, from Add through UpdateList plus Config,
 * covers reading, adding, updating and deleting single records and lists.
 */
using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.FrontProcessHandler
{
    /// <summary>
    /// CommandDto and ResultDto give their items the same fifteen-entry schema. Each item describes
    /// one field by name and type, with optional enums, pattern, numeric bounds and length bounds,
    /// each rule with its own error message, and a Properties array for nested fields. The two
    /// lists are written out separately, so a change to one does not reach the other. ErrorsDto
    /// items need only a Code, with an optional Description.
    /// </summary>
    public static class FrontProcessHandlerConfig
    {
        /// <summary>
        /// Method must start with a letter, continue with at least one letter, digit or dot, and
        /// end with any character but a dot, so it has at least three characters: "Orders.Get"
        /// passes, while "Orders." and "Ab" fail. ApiVersion, when set, is V followed by a number
        /// without leading zeros: "V0" and "V12" pass, while "V01" and "v1" fail. HandlerType
        /// accepts only "Async" or "Execute".
        /// </summary>
        public static readonly ModelConfig Value = new()
        {
            Name = "FrontProcessHandler",
            Table = "generic.front_process_handlers",
            ServiceType = "FrontProcessHandlers",
            KeyName = "Id",
            KeyType = "long",
            Type = "Simple",
            Properties = new PropertyConfig[]
            {
                new(){Name = "Layer", Type = "string", IsRequired = true},
                new(){Name = "Channels", Type = "JObject"},
                new(){Name = "Operation", Type = "string"},
                new(){Name = "Method", Type = "string", IsRequired = true, Pattern = @"^[a-zA-Z][a-zA-Z\d\.]+[^\.]$"},
                new(){Name = "ApiVersion", Type = "string", Pattern = @"^V(0|[1-9][0-9]*)$"},
                new(){Name = "ProcessName", Type = "string", IsRequired = true},
                new(){Name = "Priority", Type = "int?"},
                new(){Name = "HandlerType", Type = "string", IsRequired = true, Enums = new []{"Async", "Execute"}},
                new(){Name = "SaveCompleted", Type = "bool", IsRequired = true},
                new(){Name = "SaveManual", Type = "bool", IsRequired = true},
                new(){Name = "CommandDto", Type = "JArray", Properties = new PropertyConfig[]
                {
                    new PropertyConfig{Name = "Name", Type = "string", IsRequired = true},
                    new PropertyConfig{Name = "Type", Type = "string", IsRequired = true},
                    new PropertyConfig{Name = "IsRequired", Type = "bool"},
                    new PropertyConfig{Name = "Enums", Type = "JArray"},
                    new PropertyConfig{Name = "Pattern", Type = "string"},
                    new PropertyConfig{Name = "PatternErrorMessage", Type = "string"},
                    new PropertyConfig{Name = "Min", Type = "int?"},
                    new PropertyConfig{Name = "MinErrorMessage", Type = "string"},
                    new PropertyConfig{Name = "Max", Type = "int?"},
                    new PropertyConfig{Name = "MaxErrorMessage", Type = "string"},
                    new PropertyConfig{Name = "MinLength", Type = "int?"},
                    new PropertyConfig{Name = "MinLengthErrorMessage", Type = "string"},
                    new PropertyConfig{Name = "MaxLength", Type = "int?"},
                    new PropertyConfig{Name = "MaxLengthErrorMessage", Type = "string"},
                    new PropertyConfig{Name = "Properties", Type = "JArray"}
                }},
                new(){Name = "ResultDto", Type = "JArray", Properties = new PropertyConfig[]
                {
                    new PropertyConfig{Name = "Name", Type = "string", IsRequired = true},
                    new PropertyConfig{Name = "Type", Type = "string", IsRequired = true},
                    new PropertyConfig{Name = "IsRequired", Type = "bool"},
                    new PropertyConfig{Name = "Enums", Type = "JArray"},
                    new PropertyConfig{Name = "Pattern", Type = "string"},
                    new PropertyConfig{Name = "PatternErrorMessage", Type = "string"},
                    new PropertyConfig{Name = "Min", Type = "int?"},
                    new PropertyConfig{Name = "MinErrorMessage", Type = "string"},
                    new PropertyConfig{Name = "Max", Type = "int?"},
                    new PropertyConfig{Name = "MaxErrorMessage", Type = "string"},
                    new PropertyConfig{Name = "MinLength", Type = "int?"},
                    new PropertyConfig{Name = "MinLengthErrorMessage", Type = "string"},
                    new PropertyConfig{Name = "MaxLength", Type = "int?"},
                    new PropertyConfig{Name = "MaxLengthErrorMessage", Type = "string"},
                    new PropertyConfig{Name = "Properties", Type = "JArray"}
                }},
                new(){Name = "ErrorsDto", Type = "JArray", Properties = new PropertyConfig[]
                {
                    new PropertyConfig{Name = "Code", Type = "string", IsRequired = true},
                    new PropertyConfig{Name = "Description", Type = "string"},
                }},
            },
            Handlers = new[]
            {
                "Add",
                "AddList",
                "Delete",
                "DeleteAll",
                "DeleteList",
                "Get",
                "GetAll",
                "GetList",
                "QueryFilter",
                "QueryFilterFirst",
                "QueryFilterSingle",
                "Update",
                "UpdateList",
                "Config",
            }
        };
    }
}
