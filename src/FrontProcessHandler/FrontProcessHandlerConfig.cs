/*
 * Describes the generic.front_process_handlers model as a single static ModelConfig. It holds the
 * table, the key, the fields with their types and validation rules, and the operation names
 * offered for it. The repository passes Value to its base class in its constructor. The Name and
 * Type strings here therefore need to line up with the entity properties and with the JSON keys
 * the repository reads. The key Id is declared through KeyName and KeyType rather than in
 * Properties.
 */
using SAL.CRUD.Core.Settings;

namespace CRUD.FrontProcessHandler;

/// <summary>
/// CommandDto and ResultDto are JSON arrays whose items repeat the shape of these property entries:
/// Name, Type, IsRequired, Enums, Pattern, Min/Max, the length limits and their error messages.
/// Each item can also hold a nested Properties array, so one field descriptor can contain others.
/// Handlers lists fourteen operation names, covering single, list and bulk add, update and delete,
/// reads by key, filter queries and Config.
/// </summary>
public static class FrontProcessHandlerConfig
{
    /// <summary>
    /// Method must start with a letter, continue with at least one letter, digit or dot, and end
    /// with any character except a dot, so it is at least three characters long: "Orders.Get"
    /// passes, while "Orders." and "Ab" fail. ApiVersion is V followed by 0 or by a number with no
    /// leading zero: "V0" and "V12" pass, while "V01" and "v1" fail. HandlerType accepts only Sync,
    /// Async or Execute.
    /// </summary>
    public static readonly ModelConfig Value = new()
    {
        Name = nameof(FrontProcessHandler),
        Table = "generic.front_process_handlers",
        ServiceType = "FrontProcessHandlers",
        KeyName = "Id",
        KeyType = "long",
        Type = "Simple",
        Properties =
        [
            new()
            {
                // Six fields are required: Layer, Method, ProcessName, HandlerType, SaveCompleted
                // and SaveManual. Priority and NextProcess are nullable numbers.
                Name = "Layer",
                Type = "string",
                IsRequired = true,
            },
            new()
            {
                Name = "ApiUrl",
                Type = "string",
            },
            new()
            {
                Name = "Operation",
                Type = "string",
            },
            new()
            {
                Name = "Method",
                Type = "string",
                IsRequired = true,
                Pattern = @"^[a-zA-Z][a-zA-Z\d\.]+[^\.]$"
            },
            new()
            {
                Name = "ApiVersion",
                Type = "string",
                Pattern = @"^V(0|[1-9][0-9]*)$"
            },
            new()
            {
                Name = "ProcessName",
                Type = "string",
                IsRequired = true,
            },
            new()
            {
                Name = "Priority",
                Type = "int?",
            },
            new()
            {
                Name = "HandlerType",
                Type = "string",
                IsRequired = true,
                Enums = new object[] { "Sync", "Async", "Execute" }
            },
            new()
            {
                Name = "NextProcess",
                Type = "long?",
            },
            new()
            {
                Name = "SaveCompleted",
                Type = "bool",
                IsRequired = true
            },
            new()
            {
                Name = "SaveManual",
                Type = "bool",
                IsRequired = true,
            },
            new()
            {
                Name = "CommandDto",
                Type = "JArray",
                Properties =
                [
                    new() { Name = "Name", Type = "string", IsRequired = true },
                    new() { Name = "Type", Type = "string", IsRequired = true },
                    new() { Name = "IsRequired", Type = "bool" },
                    new() { Name = "Enums", Type = "JArray" },
                    new() { Name = "Pattern", Type = "string" },
                    new() { Name = "PatternErrorMessage", Type = "string" },
                    new() { Name = "Min", Type = "int?" },
                    new() { Name = "MinErrorMessage", Type = "string" },
                    new() { Name = "Max", Type = "int?" },
                    new() { Name = "MaxErrorMessage", Type = "string" },
                    new() { Name = "MinLength", Type = "int?" },
                    new() { Name = "MinLengthErrorMessage", Type = "string" },
                    new() { Name = "MaxLength", Type = "int?" },
                    new() { Name = "MaxLengthErrorMessage", Type = "string" },
                    new() { Name = "Properties", Type = "JArray" }
                ]
            },
            new()
            {
                Name = "ResultDto",
                Type = "JArray",
                Properties =
                [
                    new() { Name = "Name", Type = "string", IsRequired = true },
                    new() { Name = "Type", Type = "string", IsRequired = true },
                    new() { Name = "IsRequired", Type = "bool" },
                    new() { Name = "Enums", Type = "JArray" },
                    new() { Name = "Pattern", Type = "string" },
                    new() { Name = "PatternErrorMessage", Type = "string" },
                    new() { Name = "Min", Type = "int?" },
                    new() { Name = "MinErrorMessage", Type = "string" },
                    new() { Name = "Max", Type = "int?" },
                    new() { Name = "MaxErrorMessage", Type = "string" },
                    new() { Name = "MinLength", Type = "int?" },
                    new() { Name = "MinLengthErrorMessage", Type = "string" },
                    new() { Name = "MaxLength", Type = "int?" },
                    new() { Name = "MaxLengthErrorMessage", Type = "string" },
                    new() { Name = "Properties", Type = "JArray" }
                ]
            },
        ],
        Handlers =
        [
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
            "Config"
        ]
    };
}
