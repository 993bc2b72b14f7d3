/*
 * Describes the layer model as a static ModelConfig for hub.layers: a required Name, Type and
 * Repo, an optional Kind and Description, and two timestamps. LayerRepository hands Value to its
 * base class, and LayerEntity repeats the same rules as attributes, so a change here must be
 * matched there.
 */
using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.Layer
{
	public static class LayerConfig
	{
        /// <summary>
        /// Handlers lists fourteen names, from Add through UpdateList plus Config. Type is required
        /// and limited to multiple or unique; Kind has an Enums list of all and dynamic but no
        /// IsRequired flag.
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig
        {
		    Name = "Layer",
			Table = "hub.layers",
		    ServiceType = "Layers",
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
                    Name = "Type",
                    Type = "string",
                    IsRequired=true,
                    Enums=new object[] { "multiple", "unique"}
                },

                 new PropertyConfig{
                    Name = "Repo",
                    Type = "string",
                    IsRequired=true
                },

                 new PropertyConfig{
                    Name = "Kind",
                    Type = "string",
                    Enums=new object[] { "all", "dynamic"}
                },

                 new PropertyConfig{
                    Name = "Description",
                    Type = "string"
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
