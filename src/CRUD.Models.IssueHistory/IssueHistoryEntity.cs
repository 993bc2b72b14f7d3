/*
 * Holds one issue history row as a plain object whose attributes carry the same required and
 * allowed-value rules as IssueHistoryConfig.
 */
using System;
using CRUD.Core.Definitions;
using System.ComponentModel.DataAnnotations;

namespace  CRUD.Models.IssueHistory
{

	public class IssueHistoryEntity : IEntity<long>
	{
        	public long Id { get; set; }

         [Required]
        public long IssueId{ get; set; }

         [Required]
        public DateTime At{ get; set; }

        public long? AuthId{ get; set; }

         [Required]
        public string GroupId{ get; set; }

         /// <summary>
         /// AllowedValues compares with Equals, so matching is case-sensitive: "field" passes
         /// validation and "Field" fails.
         /// </summary>
         [Required]
         [AllowedValues("field", "comment", "state", "link", "repository", "system", "image")]
        public string Kind{ get; set; }

        public string Field{ get; set; }

        public string OldValue{ get; set; }

        public string NewValue{ get; set; }

        public string Comment{ get; set; }

        public DateTime? CreatedAt{ get; set; }
	}
}
