
/*
 * Plain property bags for a layer lookup: an input with a process name, a context holding an
 * artifact entity, and a result with layer and origin strings.
 */
using CRUD.Models.Artifact;


namespace ELTATIX.Sources.PROCESS { 
	public class SystemWFMProcessGetLayerInitObject { 
        public string ProcessName { get; set; }
    }

	public class SystemWFMProcessGetLayerContext { 
        public ArtifactEntity Artifact { get; set; }
	}

	public class SystemWFMProcessGetLayerProcessResult { 
        public string Layer { get; set; }
        public string Origin { get; set; }
    }
}
