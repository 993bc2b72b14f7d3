/*
 * Declares the data for an artifact impact process: an init object with an artifact Key and a
 * Payload, and a context holding a compile flag, errors, migration and input tokens, a queue, a
 * current token, and typed and logical arrays.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.API;
using ELTATIX.Common;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS;

public class SystemArtifactImpactInitObject
{
    public JObject Key { get; set; }

    public JObject Payload { get; set; }
}

public class SystemArtifactImpactContext
{
    public bool Compiles { get; set; }

    public JArray Errors { get; set; }

    public JToken Migration { get; set; }

    public JToken CurrentInput { get; set; }

    public JToken Input { get; set; }

    public JArray Queue { get; set; }

    public JToken Current { get; set; }

    public JArray Typed { get; set; }

    public JArray Logical { get; set; }
}

public class SystemArtifactImpactProcessResult
{
}
