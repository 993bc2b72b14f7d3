using PRM.Core.Layers.Process;

using CRUD.Models.Artifact;
using CRUD.Core.Models;

using PRM.Core;

namespace ELTATIX.Sources.PROCESS { 
	public class SystemELTATIXProcessGetLayerInitObject { 
        public string ProcessName { get; set; }
    }

	public class SystemELTATIXProcessGetLayerContext { 
        public ArtifactEntity Artifact { get; set; }
	}

	public class SystemELTATIXProcessGetLayerProcessResult { 
        public string Layer { get; set; }
        public string Origin { get; set; }
    }
}
