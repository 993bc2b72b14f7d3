/*
 * Describes the ProjectRepository model as a static ModelConfig, which ProjectRepositoryRepository
 * passes to its base class. Its table name is the same one that
 * ProjectRepositoryEntityConfiguration maps for Entity Framework.
 */
using SAL.Schema;
using CRUD.Core.Settings;

namespace CRUD.Models.ProjectRepository;

public static class ProjectRepositoryConfig
{
    public static readonly ModelConfig Value = new()
    {
        Name = "ProjectRepository",
        Table = "hub.project_repositories",
        ServiceType = "ProjectRepositories",
        KeyName = "Id",
        KeyType = "long",
        Type = "DapperSimple",
        Properties =
        [
            new()
            {
                // Lists only the non-key columns, mirroring ProjectRepositoryEntity, since KeyName
                // and KeyType supply Id. The two ids are flagged required, while both timestamps
                // stay nullable.
                Name = "ProjectId",
                Type = "long",
                IsRequired = true
            },
            new()
            {
                Name = "RepositoryId",
                Type = "long",
                IsRequired = true
            },
            new()
            {
                Name = "CreatedAt",
                Type = "DateTime?"
            },
            new()
            {
                Name = "UpdatedAt",
                Type = "DateTime?"
            }        ],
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
