/*
 * Static model metadata for issues in hub.issues, keyed by a long Id, with twenty-one properties
 * and fifteen handler names. Only ProjectId, Title, Kind and Status are required. Kind accepts
 * feature, bug or hotfix, and Status one of eight values from open to rejected. Repositories,
 * Changes and ArtifactChanges are typed JArray, matching the jsonb columns in
 * IssueEntityConfiguration, and links to a contour, release and users are nullable longs.
 */
using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.Issue
{
    public static class IssueConfig
    {
        /// <summary>
        /// This handler list adds QueryProperties compared with the contour and adapter repository
        /// configs. The Type strings follow the C# types on IssueEntity exactly; for example,
        /// ContourId is "long?" and Changes is "JArray".
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig
        {
            Name = "Issue", Table = "hub.issues", ServiceType = "Issues", KeyName = "Id", KeyType = "long", Type = "DapperSimple",
            Properties = new[]
            {
                new PropertyConfig { Name = "ProjectId", Type = "long", IsRequired = true },
                new PropertyConfig { Name = "Title", Type = "string", IsRequired = true },
                new PropertyConfig { Name = "Description", Type = "string" },
                new PropertyConfig { Name = "Kind", Type = "string", IsRequired = true, Enums = new object[] { "feature", "bug", "hotfix" } },
                new PropertyConfig { Name = "Status", Type = "string", IsRequired = true, Enums = new object[] { "open", "in_progress", "code_review", "done", "in_release", "released", "closed", "rejected" } },
                new PropertyConfig { Name = "Branch", Type = "string" },
                new PropertyConfig { Name = "Repositories", Type = "JArray" },
                new PropertyConfig { Name = "ContourId", Type = "long?" },
                new PropertyConfig { Name = "ContourOwned", Type = "bool" },
                new PropertyConfig { Name = "AssigneeAuthId", Type = "long?" },
                new PropertyConfig { Name = "ReviewerAuthId", Type = "long?" },
                new PropertyConfig { Name = "ReleaseId", Type = "long?" },
                new PropertyConfig { Name = "NeedsBackMerge", Type = "bool" },
                new PropertyConfig { Name = "Notes", Type = "string" },
                new PropertyConfig { Name = "Changes", Type = "JArray" },
                new PropertyConfig { Name = "ArtifactChanges", Type = "JArray" },
                new PropertyConfig { Name = "SnapshotAt", Type = "DateTime?" },
                new PropertyConfig { Name = "CreatedBy", Type = "string" },
                new PropertyConfig { Name = "CreatedByAuthId", Type = "long?" },
                new PropertyConfig { Name = "CreatedAt", Type = "DateTime?" },
                new PropertyConfig { Name = "UpdatedAt", Type = "DateTime?" }
            },
            Handlers = new[] { "Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config", "QueryProperties" }
        };
    }
}
