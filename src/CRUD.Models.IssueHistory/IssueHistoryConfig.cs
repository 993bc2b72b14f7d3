/*
 * Describes the issue history model as a static ModelConfig: its table, key, property types,
 * required flags, allowed values and the handler names it lists. IssueHistoryEntity repeats the
 * same property set as attributes, so adding, renaming or retyping a column means changing both
 * places together.
 */
using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.IssueHistory
{
	public static class IssueHistoryConfig
	{
        /// <summary>
        /// Value is one instance created once and shared by every reader; its properties are
        /// settable, so a change made through one reference is seen by all. The Kind Enums list
        /// must stay equal to the AllowedValues on IssueHistoryEntity.Kind. Handlers names Add,
        /// AddList, Get, QueryFilter and Config, with no Update or Delete entry.
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig
        {
		    Name = "IssueHistory",
			Table = "hub.issue_history",
		    ServiceType = "IssueHistory",
            KeyName = "Id",
            KeyType = "long",
		    Type = "DapperSimple",
	        Properties = new PropertyConfig[]
	        {
                 new PropertyConfig{
                    Name = "IssueId",
                    Type = "long",
		            IsRequired=true
                },

                 new PropertyConfig{
                    Name = "At",
                    Type = "DateTime",
                    IsRequired=true
                },

                 new PropertyConfig{
                    Name = "AuthId",
                    Type = "long?"
                },

                 new PropertyConfig{
                    Name = "GroupId",
                    Type = "string",
                    IsRequired=true
                },

                 new PropertyConfig{
                    Name = "Kind",
                    Type = "string",
                    IsRequired=true,
                    Enums=new object[] { "field", "comment", "state", "link", "repository", "system", "image"}
                },

                 new PropertyConfig{
                    Name = "Field",
                    Type = "string"
                },

                 new PropertyConfig{
                    Name = "OldValue",
                    Type = "string"
                },

                 new PropertyConfig{
                    Name = "NewValue",
                    Type = "string"
                },

                 new PropertyConfig{
                    Name = "Comment",
                    Type = "string"
                },

                 new PropertyConfig{
                    Name = "CreatedAt",
                    Type = "DateTime?"
                }
	        },
	        Handlers = new string[] {
		        "Add", "AddList", "Get", "QueryFilter", "Config"
	        }
        };
	}
}
