// Stand-in for the platform's process framework, ELTATIX.Common.Definitions.Process (missing framework):
// the [Process] attribute, the typed process base the processes derive from, and IProcessScript.
// The process engine that runs them is the host's (stubs/Host/ProcessEngine.cs).
using System.Reflection;
using ELTATIX.Common.Definitions.Stages.Definitions;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace ELTATIX.Common.Definitions.Process
{
    /// <summary>Names the process a class defines.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessAttribute : Attribute
    {
        public ProcessAttribute()
        {
        }

        public ProcessAttribute(string name) => ProcessId = name;

        public string ProcessId { get; set; }
    }

    /// <summary>How much of a process's run the platform journals.</summary>
    public enum JournalMode { Manual, Verbose, OnlyError, BothOnError, WhenContentsAreDifferent }

    /// <summary>The reply of a finished stage.</summary>
    public class StageResult
    {
        public JToken Result { get; set; }
        public SALError Error { get; set; }
    }

    public interface IProcessScript
    {
        JObject GetContext();
        JObject GetSession();
        void Clear();
        void SetContext(JObject context);
        void SetSession(JObject session);
        void SetResult(StageResult result) { }
        void SetResult(SAL.API.CommonCommandResult result) { }
    }

    /// <summary>How a process ended: its result, or its error.</summary>
    public class ProcessOutcome
    {
        public bool Success { get; init; }
        public JToken Result { get; init; }
        public SALError Error { get; init; }
    }

    /// <summary>What the engine sees of every process, whatever its types.</summary>
    public abstract class ProcessBase
    {
        protected ProcessBase(JToken initObject, JObject session)
        {
            Session = session ?? new JObject();
            RawInitObject = initObject ?? new JObject();
        }

        public JToken RawInitObject { get; }
        public JObject Session { get; protected set; }
        public SALError Error { get; set; }
        public JToken Result { get; set; }
        public virtual string Layer => "platform";
        public virtual JournalMode Journal => JournalMode.Manual;
        public string Name => GetType().GetCustomAttribute<ProcessAttribute>()?.ProcessId ?? GetType().Name;
        public abstract Type InitObjectType { get; }
        public abstract Type ResultType { get; }
        public abstract object InitObjectValue { get; }

        protected object SuccessResult<T>(T result) => new ProcessOutcome
        {
            Success = true,
            Result = result == null ? JValue.CreateNull() : result as JToken ?? JToken.FromObject(result)
        };

        protected object FailedResult(SALError error) => new ProcessOutcome
        {
            Success = false,
            Error = error ?? SALError.Create("ProcessFailed", $"Процесс '{Name}' завершился с ошибкой")
        };

        public JObject GetSession() => Session;

        public void SetSession(JObject session) => Session = session ?? new JObject();

        public void SetResult(StageResult result)
        {
            Result = result?.Result;
            if (result?.Error != null) Error = result.Error;
        }

        public void SetResult(SAL.API.CommonCommandResult result) => Result = result?.Result;

        public abstract JObject GetContext();

        public abstract void SetContext(JObject context);

        public abstract void Clear();

        /// <summary>The entry stage: the method named Start.</summary>
        public IStageDefinition StartStage() =>
            (IStageDefinition)GetType().GetMethod("Start", BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes)!.Invoke(this, null);
    }

    /// <summary>A process with its init object, context and result types.</summary>
    public abstract class BaseTypedProcess<TInit, TContext, TResult> : ProcessBase where TContext : new()
    {
        protected BaseTypedProcess(JToken initObject, JObject session) : base(initObject, session)
        {
            InitObject = (initObject ?? new JObject()).ToObject<TInit>();
            Context = new TContext();
        }

        public TInit InitObject { get; protected set; }
        public TContext Context { get; protected set; }
        public override Type InitObjectType => typeof(TInit);
        public override Type ResultType => typeof(TResult);
        public override object InitObjectValue => InitObject;

        public override JObject GetContext() => JObject.FromObject(Context);

        public override void SetContext(JObject context) => Context = context == null ? new TContext() : context.ToObject<TContext>();

        public override void Clear()
        {
            Context = new TContext();
            Result = null;
            Error = null;
        }
    }
}
