// Stand-in for the platform's SAL.API (missing framework), the older generation of its command API: the types the
// current code shares with it (CommonCommandResult, the older PropertyConfig).
using Newtonsoft.Json.Linq;

namespace SAL.API
{
    /// <summary>The reply of a command, as the older process scripts receive it.</summary>
    public class CommonCommandResult
    {
        public JToken Result { get; set; }
    }
}

namespace SAL.API.Schema
{
    /// <summary>The older name of a property config; the same shape.</summary>
    public class PropertyConfig : SAL.Schema.PropertyConfig
    {
    }
}
