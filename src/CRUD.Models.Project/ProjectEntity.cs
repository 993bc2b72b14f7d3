/*
 * Holds one project row; only Name is marked required, and ProtectBranches defaults to false when
 * never set.
 */
using System;
using CRUD.Core.Definitions;
using System.ComponentModel.DataAnnotations;

namespace  CRUD.Models.Project
{

	public class ProjectEntity : IEntity<long>
	{
        	public long Id { get; set; }

         [Required]
        public string Name{ get; set; }

        public string Description{ get; set; }

        public bool ProtectBranches{ get; set; }

        public DateTime? CreatedAt{ get; set; }

        public DateTime? UpdatedAt{ get; set; }
	}
}
