/*
 * Declares the input, working-state and output shapes for the typed process
 * System.WFM.Process.GetTree. The init object has no members, so the process takes no input. The
 * context holds front and back handler lists, a permission array, process models, catalogs, and
 * two string maps. The result exposes the catalogs, the process models and both maps, but not the
 * handler or permission lists.
 */
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    using Newtonsoft.Json;
    using ELTATIX.Common.Definitions.Process;
    using ELTATIX.Common.Definitions.Stages.Definitions;

    public class SystemWFMProcessGetTreeInitObject
    {
    }

    public class SystemWFMProcessGetTreeContext
    {
        public CRUD.Models.FrontProcessHandler.FrontProcessHandlerEntity[] FPHList { get; set; }
        public CRUD.Models.BackProcessHandler.BackProcessHandlerEntity[] BPHList { get; set; }
        public JArray PermissionList { get; set; }
        public Common.Models.ProcessView[] ProcessModels { get; set; }
        public MODEL.Catalog[] Catalogs { get; set; }
        public System.Collections.Generic.Dictionary<string, string> ActionColors { get; set; }
        public System.Collections.Generic.Dictionary<string, string> LayersByType { get; set; }
    }

    public class SystemWFMProcessGetTreeProcessResult
    {
        public MODEL.Catalog[] Catalogs { get; set; }
        public Common.Models.ProcessView[] ProcessModels { get; set; }
        public System.Collections.Generic.Dictionary<string, string> ActionColors { get; set; }
        public System.Collections.Generic.Dictionary<string, string> LayersByType { get; set; }
    }
}
