/*
 * Holds one issue link row; FromId, ToId and Kind are marked required, and Kind is limited to
 * part_of, depends_on or relates, mirroring IssueLinkConfig.
 */
using System;
using CRUD.Core.Definitions;
using System.ComponentModel.DataAnnotations;

namespace  CRUD.Models.IssueLink
{

	public class IssueLinkEntity : IEntity<long>
	{
        	public long Id { get; set; }

         [Required]
        public long FromId{ get; set; }

         [Required]
        public long ToId{ get; set; }

         [Required]
         [AllowedValues("part_of", "depends_on", "relates")]
        public string Kind{ get; set; }

        public long? AuthId{ get; set; }

        public DateTime? CreatedAt{ get; set; }
	}
}
