/*
 * Static model metadata for contours in hub.contours: a long key Id, ten properties and fourteen
 * handler names. ProjectId, ServerId, Name, Domain, Mode and Status are required. Mode is limited
 * to dynamic or sealed, and Status to creating, running or stopped.
 */
using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.Contour
{
    public static class ContourConfig
    {
        /// <summary>
        /// These Enums lists repeat the AllowedValues sets on ContourEntity. Changing one without
        /// the other leaves the metadata and the entity validation accepting different strings.
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig
        {
            Name = "Contour", Table = "hub.contours", ServiceType = "Contours", KeyName = "Id", KeyType = "long", Type = "DapperSimple",
            Properties = new[]
            {
                new PropertyConfig { Name = "ProjectId", Type = "long", IsRequired = true },
                new PropertyConfig { Name = "ServerId", Type = "long", IsRequired = true },
                new PropertyConfig { Name = "Name", Type = "string", IsRequired = true },
                new PropertyConfig { Name = "Domain", Type = "string", IsRequired = true },
                new PropertyConfig { Name = "Mode", Type = "string", IsRequired = true, Enums = new object[] { "dynamic", "sealed" } },
                new PropertyConfig { Name = "Branch", Type = "string" },
                new PropertyConfig { Name = "AppVersion", Type = "string" },
                new PropertyConfig { Name = "Status", Type = "string", IsRequired = true, Enums = new object[] { "creating", "running", "stopped" } },
                new PropertyConfig { Name = "CreatedAt", Type = "DateTime?" },
                new PropertyConfig { Name = "UpdatedAt", Type = "DateTime?" }
            },
            Handlers = new[] { "Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config" }
        };
    }
}
