/*
 * Declares the input and context types for the branch-loading process: a branch name with a force
 * flag as input, and a context holding a sync object and a numeric sync id.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS;

#region Context

public class SystemContourLoadBranchInitObject
{
    public string Branch { get; set; }

    public bool Force { get; set; }
}

public class SystemContourLoadBranchContext
{
    public Newtonsoft.Json.Linq.JObject Sync { get; set; }

    public long SyncId { get; set; }
}

public class SystemContourLoadBranchProcessResult
{
}

#endregion
