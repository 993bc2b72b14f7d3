/*
 * Declares a process-result type with no members, so it carries no result data.
 */
using Newtonsoft.Json.Linq;
using SAL.API;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemContourSeedProcessResult
    {
    }
}
