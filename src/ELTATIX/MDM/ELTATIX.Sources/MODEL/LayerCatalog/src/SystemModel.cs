/*
 * Data shapes for merge checks. MergeCheckRow reports the status of one issue branch against a
 * target, with the files involved. ReleaseConflictFile holds one path's content per target, or a
 * Deleted flag.
 */
#nullable enable

using System.Collections.Generic;

namespace ELTATIX.Sources.MODEL
{
    public class MergeCheckRow
    {
        public long IssueId { get; set; }
        public string Branch { get; set; } = null!;
        public string Kind { get; set; } = null!;
        public string Target { get; set; } = null!;
        public string Status { get; set; } = null!;
        public List<string> Files { get; set; } = new();
    }

    public class ReleaseConflictFile
    {
        public string Target { get; set; } = null!;
        public string Path { get; set; } = null!;
        public string? Content { get; set; }
        public bool Deleted { get; set; }
    }
}
