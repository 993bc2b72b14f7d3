/*
 * Holds one release row in memory, with a settable property for each column listed in
 * ReleaseConfig plus the key Id. Structured parts such as layers, images, conflicts and migrations
 * are kept as Newtonsoft JArray or JObject values rather than typed classes. The timestamps and
 * the operation and process ids are nullable, so a row can lack them.
 */
namespace CRUD.Models.Release
{
    using CRUD.Core.Definitions;
    using Newtonsoft.Json.Linq;
    using System;
    using System.ComponentModel.DataAnnotations;

    public class ReleaseEntity : IEntity<long>
    {
        /// <summary>
        /// This is the key required by IEntity&lt;long&gt;, named in ReleaseConfig as KeyName Id
        /// with KeyType long.
        /// </summary>
        public long Id { get; set; }
        [Required]
        public long ProjectId { get; set; }
        [Required]
        public string Version { get; set; }
        [Required]
        public string Branch { get; set; }
        public JArray Layers { get; set; }
        public JObject Core { get; set; }
        public JArray Images { get; set; }
        public JArray Adapters { get; set; }
        public JArray Repositories { get; set; }
        public JArray Branches { get; set; }
        public JObject Conflict { get; set; }
        /// <summary>
        /// When data annotations are validated, Status must equal one of the twelve listed strings,
        /// the same set as the Enums list in ReleaseConfig. Comparison uses string equality, so
        /// casing must match exactly.
        /// </summary>
        [Required]
        [AllowedValues("building", "built", "testing", "approved", "released", "merged", "failed", "aborted", "retired", "candidate", "rejected", "conflict")]
        public string Status { get; set; }
        public JArray Changes { get; set; }
        public JArray ArtifactChanges { get; set; }
        public JObject Migrations { get; set; }
        public JArray Tasks { get; set; }
        public string Notes { get; set; }
        public string Instruction { get; set; }
        public string Failure { get; set; }
        public long? OperationId { get; set; }
        public long? ProcessId { get; set; }
        public string LogName { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? BuiltAt { get; set; }
        public string ApprovedBy { get; set; }
        public DateTime? ApprovedAt { get; set; }
        public DateTime? ReleasedAt { get; set; }
        public DateTime? MergedAt { get; set; }
    }
}
