/*
 * Routes the IProcessScript members for getting and setting context and session, setting the
 * result and clearing to the base process, so the interface and the staged process share one
 * state.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;

namespace ELTATIX.Sources.PROCESS;

public partial class HubTasksChangeState
{
    JObject IProcessScript.GetContext() => base.GetContext();
    JObject IProcessScript.GetSession() => base.GetSession();
    void IProcessScript.Clear() => base.Clear();
    void IProcessScript.SetResult(StageResult result) => base.SetResult(result);
    void IProcessScript.SetContext(JObject context) => base.SetContext(context);
    void IProcessScript.SetSession(JObject session) => base.SetSession(session);
}
