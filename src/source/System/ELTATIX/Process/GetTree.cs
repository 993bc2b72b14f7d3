using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    using CRUD.Models.ProcessType;
    using Newtonsoft.Json;
    using WFM.Common.Definitions.Process;
    using WFM.Common.Definitions.Stages.Definitions;
    using WFM.Common.Extensions.Json;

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
