/*
 * Holds one layer row, with attribute rules matching LayerConfig for Name, Type, Repo and Kind.
 */
using System;
using CRUD.Core.Definitions;
using System.ComponentModel.DataAnnotations;

namespace  CRUD.Models.Layer
{

	public class LayerEntity : IEntity<long>
	{
        	public long Id { get; set; }

         [Required]
        public string Name{ get; set; }

         [Required]
         [AllowedValues("multiple", "unique")]
        public string Type{ get; set; }

         [Required]
        public string Repo{ get; set; }

         /// <summary>
         /// AllowedValues applies to Kind even without [Required]; only all and dynamic pass,
         /// compared case-sensitively.
         /// </summary>
         [AllowedValues("all", "dynamic")]
        public string Kind{ get; set; }

        public string Description{ get; set; }

        public DateTime? CreatedAt{ get; set; }

        public DateTime? UpdatedAt{ get; set; }
	}
}
