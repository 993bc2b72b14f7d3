/*
 * Defines a process with one fixed path: its start stage hands straight off to an end stage that
 * reports success with Variant "B". The typed base class holds context, session and result, and
 * the explicit IProcessScript members forward to it. The init object and context types carry no
 * data.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    public class TestConflictProbeInitObject
    {
        public TestConflictProbeInitObject() { }
    }

    public class TestConflictProbeContext
    {
        public TestConflictProbeContext() { }
    }

    public class TestConflictProbeProcessResult
    {
        public string Variant { get; set; }

        public TestConflictProbeProcessResult() { }
    }

    [Process("Test.Conflict.Probe")]
    public class TestConflictProbe : BaseTypedProcess<TestConflictProbeInitObject, TestConflictProbeContext, TestConflictProbeProcessResult>, IProcessScript
    {
        public TestConflictProbe(JToken initObject, JObject session)
            : base(initObject, session)
        {
        }

        public override string Layer { get { return "platform"; } }

#pragma warning disable 1591
        /// <summary>
        /// The next-stage delegate returns Success without checking any state, so every run that
        /// passes Start ends there.
        /// </summary>
        public StartDefinition Start()
        {
            return new StartDefinition("Start")
            {
                GetNextStage = () => Success
            };
        }

        /// <summary>
        /// Builds a failure result from the base class's Error value.
        /// </summary>
        public EndDefinition Failed()
        {
            return new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error)
            };
        }

        public EndDefinition Success()
        {
            // The stage label and the reported Variant are set separately, so changing one leaves
            // the other as it is.
            return new EndDefinition("Вариант A")
            {
                GetData = stage => SuccessResult(new TestConflictProbeProcessResult
                {
                    Variant = "B"
                })
            };
        }
#pragma warning restore 1591

        /// <summary>
        /// These members add no logic; they pass IProcessScript calls on to the base class methods.
        /// </summary>
        JObject IProcessScript.GetContext() { return GetContext(); }
        JObject IProcessScript.GetSession() { return GetSession(); }
        void IProcessScript.Clear() { Clear(); }
        void IProcessScript.SetResult(StageResult result) { SetResult(result); }
        void IProcessScript.SetContext(JObject context) { SetContext(context); }
        void IProcessScript.SetSession(JObject session) { SetSession(session); }
    }
}
