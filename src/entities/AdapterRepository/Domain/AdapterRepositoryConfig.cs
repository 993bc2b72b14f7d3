/*
 * Static model metadata for adapter repositories: the table hub.adapter_repositories, a long key
 * named Id, seven properties and the handler names enabled for the model. Name, Repo and
 * MainBranch are required and the two timestamps are nullable, which mirrors the attributes and
 * types declared on AdapterRepositoryEntity.
 */
using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.AdapterRepository
{
    public static class AdapterRepositoryConfig
    {
        /// <summary>
        /// Handlers lists fourteen names; unlike the issue config it leaves out QueryProperties.
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig
        {
            Name = "AdapterRepository", Table = "hub.adapter_repositories", ServiceType = "AdapterRepositories", KeyName = "Id", KeyType = "long", Type = "DapperSimple",
            Properties = new[]
            {
                new PropertyConfig { Name = "Name", Type = "string", IsRequired = true },
                new PropertyConfig { Name = "Repo", Type = "string", IsRequired = true },
                new PropertyConfig { Name = "MainBranch", Type = "string", IsRequired = true },
                new PropertyConfig { Name = "Path", Type = "string" },
                new PropertyConfig { Name = "Description", Type = "string" },
                new PropertyConfig { Name = "CreatedAt", Type = "DateTime?" },
                new PropertyConfig { Name = "UpdatedAt", Type = "DateTime?" }
            },
            Handlers = new[] { "Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config" }
        };
    }
}
