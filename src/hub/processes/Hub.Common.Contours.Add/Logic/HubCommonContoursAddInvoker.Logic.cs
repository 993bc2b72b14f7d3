/*
 * Explicit IProcessScript implementations for HubCommonContoursAdd, each forwarding straight to
 * the class's own member of the same name, so the process engine can read and set context, session
 * and result through the interface.
 */
namespace ELTATIX.Sources.PROCESS
{
    using Newtonsoft.Json.Linq;
    using ELTATIX.Common.Definitions.Process;

    public partial class HubCommonContoursAdd
    {
        JObject IProcessScript.GetContext() => GetContext();
        JObject IProcessScript.GetSession() => GetSession();

        void IProcessScript.Clear()
        {
            Clear();
        }

        void IProcessScript.SetResult(StageResult result)
        {
            SetResult(result);
        }

        void IProcessScript.SetContext(JObject context)
        {
            SetContext(context);
        }

        void IProcessScript.SetSession(JObject session)
        {
            SetSession(session);
        }
    }
}
