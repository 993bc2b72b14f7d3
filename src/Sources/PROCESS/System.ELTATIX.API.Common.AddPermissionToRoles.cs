/*
 * Data shapes for a role-permission process: an init object with the roles and the permission to
 * add, a context holding the roles and the role currently handled, and an empty result.
 */
using Newtonsoft.Json.Linq;
using WFM.Common.Definitions.Process;
using WFM.Common.Definitions.Stages.Definitions;
using WFM.ProcessTest;
using static WFM.Script.Helpers.QB;
using WFM.Script.Helpers.Elements;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemWFMAPICommonAddPermissionToRolesInitObject
    {
        public JArray Roles { get; set; }
        public JObject Permission { get; set; }
    }

    public class SystemWFMAPICommonAddPermissionToRolesContext
    {
        public JArray Roles { get; set; }
        public JToken CurrentRole { get; set; }
    }

    public class SystemWFMAPICommonAddPermissionToRolesProcessResult
    {
    }
}
