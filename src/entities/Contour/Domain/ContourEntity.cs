/*
 * Row shape for a contour: a long key, required project and server ids, name, domain, mode and
 * status, plus optional branch, app version and nullable timestamps.
 */
using CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.Contour
{
    public class ContourEntity : IEntity<long>
    {
        public long Id { get; set; }

        [Required]
        public long ProjectId { get; set; }

        [Required]
        public long ServerId { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        public string Domain { get; set; }

        /// <summary>
        /// AllowedValues compares with Equals, so matching is exact; "Dynamic" with a capital
        /// letter is rejected.
        /// </summary>
        [Required]
        [AllowedValues(["dynamic", "sealed"])]
        public string Mode { get; set; }
        public string Branch { get; set; }
        public string AppVersion { get; set; }
        [Required]
        [AllowedValues(["creating", "running", "stopped"])]
        public string Status { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
