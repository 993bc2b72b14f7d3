/*
 * Row shape for an issue. It has a long key; required project, title, kind and status; optional
 * links to a contour, a release and assignee or reviewer by auth id; three JSON arrays held as
 * JArray; and nullable timestamps.
 */
using CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.Issue
{
    public class IssueEntity : IEntity<long>
    {
        public long Id { get; set; }

        [Required]
        public long ProjectId { get; set; }

        [Required]
        public string Title { get; set; }
        public string Description { get; set; }
        [Required]
        [AllowedValues(["feature", "bug", "hotfix"])]
        public string Kind { get; set; }
        /// <summary>
        /// Eight exact-match status strings, the same list that IssueConfig declares for Status.
        /// </summary>
        [Required]
        [AllowedValues(["open", "in_progress", "code_review", "done", "in_release", "released", "closed", "rejected"])]
        public string Status { get; set; }
        public string Branch { get; set; }
        /// <summary>
        /// Persisted as jsonb through the conversion in IssueEntityConfiguration, so it must hold a
        /// JSON array.
        /// </summary>
        public JArray Repositories { get; set; }
        public long? ContourId { get; set; }
        /// <summary>
        /// Plain bools default to false, so an issue saved without these is not contour-owned and
        /// does not need a back merge.
        /// </summary>
        public bool ContourOwned { get; set; }
        public long? AssigneeAuthId { get; set; }
        public long? ReviewerAuthId { get; set; }
        public long? ReleaseId { get; set; }
        public bool NeedsBackMerge { get; set; }
        public string Notes { get; set; }
        public JArray Changes { get; set; }
        public JArray ArtifactChanges { get; set; }
        public DateTime? SnapshotAt { get; set; }
        public string CreatedBy { get; set; }
        public long? CreatedByAuthId { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
