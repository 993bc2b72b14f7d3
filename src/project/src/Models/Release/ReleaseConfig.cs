/*
 * Describes the release model as static data: its table, key, typed properties with required
 * flags, the allowed Status values and the handler names to expose. Everything lives in one field,
 * built the first time the class is used. The shape must be kept in line with ReleaseEntity by
 * hand, because that class repeats these property names, types, required flags and status values.
 */
namespace CRUD.Models.Release
{
    using CRUD.Core.Settings;

    /// <summary>
    /// KeyName Id and KeyType long match ReleaseEntity, which implements IEntity&lt;long&gt; with a
    /// long Id.
    /// </summary>
    public static class ReleaseConfig
    {
        /// <summary>
        /// The readonly keyword only fixes the reference, not the object it points to. Every entity
        /// property except the key Id appears here, in the same order. IsRequired is set on exactly
        /// the four properties that carry [Required] in ReleaseEntity: ProjectId, Version, Branch
        /// and Status. The twelve Status values in Enums match the AllowedValues attribute on the
        /// entity, so adding a status means editing both lists.
        /// </summary>
        public static readonly ModelConfig Value = new()
        {
            Name = "Release",
            Table = "hub.releases",
            ServiceType = "Releases",
            KeyName = "Id",
            KeyType = "long",
            Type = "DapperSimple",
            Properties =
            [
                new() { Name = "ProjectId" , Type = "long", IsRequired = true },
                new() { Name = "Version" , Type = "string", IsRequired = true },
                new() { Name = "Branch" , Type = "string", IsRequired = true },
                new() { Name = "Layers" , Type = "JArray" },
                new() { Name = "Core" , Type = "JObject" },
                new() { Name = "Images" , Type = "JArray" },
                new() { Name = "Adapters" , Type = "JArray" },
                new() { Name = "Repositories" , Type = "JArray" },
                new() { Name = "Branches" , Type = "JArray" },
                new() { Name = "Conflict" , Type = "JObject" },
                new() { Name = "Status" , Type = "string", IsRequired = true, Enums = [ "building", "built", "testing", "approved", "released", "merged", "failed", "aborted", "retired", "candidate", "rejected", "conflict" ] },
                new() { Name = "Changes" , Type = "JArray" },
                new() { Name = "ArtifactChanges" , Type = "JArray" },
                new() { Name = "Migrations", Type = "JObject" },
                new() { Name = "Tasks", Type = "JArray" },
                new() { Name = "Notes" , Type = "string" },
                new() { Name = "Instruction" , Type = "string" },
                new() { Name = "Failure" , Type = "string" },
                new() { Name = "OperationId" , Type = "long?" },
                new() { Name = "ProcessId" , Type = "long?" },
                new() { Name = "LogName" , Type = "string" },
                new() { Name = "CreatedBy" , Type = "string" },
                new() { Name = "CreatedAt" , Type = "DateTime?" },
                new() { Name = "BuiltAt" , Type = "DateTime?" },
                new() { Name = "ApprovedBy" , Type = "string" },
                new() { Name = "ApprovedAt" , Type = "DateTime?" },
                new() { Name = "ReleasedAt" , Type = "DateTime?" },
                new() { Name = "MergedAt" , Type = "DateTime?" }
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
}
