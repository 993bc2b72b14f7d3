/*
 * Describes the project model as a static ModelConfig for hub.projects: a required Name, an
 * optional Description, a ProtectBranches flag and two timestamps. ProjectRepository hands Value
 * to its base class, and ProjectEntity mirrors these properties.
 */
using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.Project
{
	public static class ProjectConfig
	{
        /// <summary>
        /// ProtectBranches is typed bool, not bool?, with no IsRequired flag, so an omitted value
        /// is false on the entity rather than null. Handlers lists the same fourteen names as
        /// LayerConfig.
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig
        {
		    Name = "Project",
			Table = "hub.projects",
		    ServiceType = "Projects",
            KeyName = "Id",
            KeyType = "long",
		    Type = "DapperSimple",
	        Properties = new PropertyConfig[]
	        {
                 new PropertyConfig{
                    Name = "Name",
                    Type = "string",
		            IsRequired=true
                },

                 new PropertyConfig{
                    Name = "Description",
                    Type = "string"
                },

                 new PropertyConfig{
                    Name = "ProtectBranches",
                    Type = "bool"
                },

                 new PropertyConfig{
                    Name = "CreatedAt",
                    Type = "DateTime?"
                },

                 new PropertyConfig{
                    Name = "UpdatedAt",
                    Type = "DateTime?"
                }
	        },
	        Handlers = new string[] {
		        "Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll",
				"GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update",
				"UpdateList", "Config"
	        }
        };
	}
}
