/*
 * Plain data holders with no behaviour: an input record with a kind, a JSON event, a branch and
 * layer names; a mutable context with loaded entities, a JSON queue and the current item; and a
 * result with two lists of names.
 */
using System.Collections.Generic;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.ProjectLayer;
using CRUD.Models.Server;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    public class HubCommonContoursMarkInitObject
    {
        public string Kind { get; set; }
        public JObject Event { get; set; }
        public string Branch { get; set; }
        public string[] Layers { get; set; }
    }

    public class HubCommonContoursMarkContext
    {
        public ContourEntity[] Contours { get; set; }
        public ProjectEntity[] Projects { get; set; }
        public ServerEntity[] Servers { get; set; }
        public ProjectLayerEntity[] ProjectLayers { get; set; }
        public long[] LayerIds { get; set; }
        public JArray Queue { get; set; }
        public JObject Current { get; set; }
        public string CurrentBranch { get; set; }
        /// <summary>
        /// Starts empty, like Failed below, so entries can be added without a null check.
        /// </summary>
        public List<string> Marked { get; set; } = new List<string>();
        public List<string> Failed { get; set; } = new List<string>();
    }

    public class HubCommonContoursMarkProcessResult
    {
        /// <summary>
        /// Unlike the context's lists, these have no initializer and stay null until assigned.
        /// </summary>
        public List<string> Marked { get; set; }
        public List<string> Failed { get; set; }
    }
}
