/*
 * Plain data shapes for the layer catalog. LayerArtifact places one artifact by layer, project,
 * category, name and process. LayerRef ties a layer to an optional ref and commit, plus a Task
 * flag.
 */
#nullable enable

using System.Collections.Generic;

namespace ELTATIX.Sources.MODEL
{
    public class LayerArtifact
    {
        public string Layer { get; set; } = null!;
        public string Project { get; set; } = null!;
        public string Category { get; set; } = null!;
        public string Name { get; set; } = null!;
        public string ProcessName { get; set; } = null!;
        public List<string> Fph { get; set; } = new();
    }

    public class LayerRef
    {
        public string Layer { get; set; } = null!;
        public string? Ref { get; set; }
        public string? Commit { get; set; }
        public bool Task { get; set; }
    }
}
