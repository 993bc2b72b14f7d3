/*
 * Declares the metadata for the command tester case model: the schema-qualified table, a long key
 * named Id, seven typed properties and the handler names exposed for it. CmdTesterCaseRepository
 * hands this single static instance to its base class.
 */
using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.CmdTesterCase;

public static class CmdTesterCaseConfig
{
    /// <summary>
    /// Properties mirror CmdTesterCaseEntity, and IsRequired is set exactly on the members that
    /// carry [Required] there.
    /// </summary>
    public static readonly ModelConfig Value = new()
    {
        Name = "CmdTesterCase",
        Table = "system.cmd_tester_case",
        ServiceType = "CmdTesterCases",
        KeyName = "Id",
        KeyType = "long",
        Type = "DapperSimple",
        Properties = new PropertyConfig[]
        {
            new() { Name = "CommandName", Type = "string", IsRequired = true },
            new() { Name = "Name", Type = "string", IsRequired = true },
            new() { Name = "Description", Type = "string" },
            new() { Name = "Front", Type = "bool" },
            new() { Name = "Case", Type = "string", IsRequired = true },
            new() { Name = "CreatedAt", Type = "DateTime?" },
            new() { Name = "UpdatedAt", Type = "DateTime?" },
        },
        Handlers = new[]
        {
            "Add", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "Delete", "Config"
        }
    };
}
