/*
 * Describes the issue link model as a static ModelConfig: a row holding FromId, ToId, a required
 * Kind, an optional AuthId and a creation time. IssueLinkRepository hands Value to its base class,
 * and IssueLinkEntity repeats the same rules as attributes.
 */
using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.IssueLink
{
	public static class IssueLinkConfig
	{
        /// <summary>
        /// Handlers lists Add, Get, Delete, QueryFilter, QueryFilterSingle and Config, with no
        /// Update entry. The Kind Enums list must stay equal to the AllowedValues on
        /// IssueLinkEntity.Kind.
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig
        {
		    Name = "IssueLink",
			Table = "hub.issue_links",
		    ServiceType = "IssueLink",
            KeyName = "Id",
            KeyType = "long",
		    Type = "DapperSimple",
	        Properties = new PropertyConfig[]
	        {
                 new PropertyConfig{
                    Name = "FromId",
                    Type = "long",
		            IsRequired=true
                },

                 new PropertyConfig{
                    Name = "ToId",
                    Type = "long",
		            IsRequired=true
                },

                 new PropertyConfig{
                    Name = "Kind",
                    Type = "string",
                    IsRequired=true,
                    Enums=new object[] { "part_of", "depends_on", "relates"}
                },

                 new PropertyConfig{
                    Name = "AuthId",
                    Type = "long?"
                },

                 new PropertyConfig{
                    Name = "CreatedAt",
                    Type = "DateTime?"
                }
	        },
	        Handlers = new string[] {
		        "Add", "Get", "Delete", "QueryFilter", "QueryFilterSingle",
				"Config"
	        }
        };
	}
}
