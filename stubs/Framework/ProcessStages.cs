// Stand-in for the platform's stage definitions, ELTATIX.Common.Definitions.Stages.Definitions (missing framework):
// every stage kind a process returns, with the data objects the engine hands to GetData. Each stage runs itself
// through the engine's IStageEngine and answers what its GetNextStage returns.
using CRUD.Core.Contract;
using ELTATIX.Common.Definitions.Process;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace ELTATIX.Common.Definitions.Stages.Definitions
{
    public interface IStageDefinition
    {
        string Name { get; }
    }

    /// <summary>What a stage needs of the engine that runs it.</summary>
    public interface IStageEngine
    {
        ProcessBase Process { get; }
        Task<JObject> Crud(string model, string action, JObject command);
        Task<JObject> Crud(Type entityType, string action, JObject command);
        Task<JToken> Command(CommandData data, string command, JToken payload);
        Task<JToken> Script(CommandData data, string script, JToken payload);
        Task<JToken> Sub(Type processType, object initObject);
        Task<JToken> Sub(Type initType, Type resultType, object initObject);
        Task<JToken> Wait(Type eventType, string key);
        void Publish(Type eventType, string key, object data);
    }

    /// <summary>A stage that failed: the process's Error, then its error stage.</summary>
    public class StageFailedException : Exception
    {
        public StageFailedException(SALError error) : base(error?.Message) => Error = error;

        public SALError Error { get; }
    }

    public abstract class StageDefinition : IStageDefinition
    {
        protected StageDefinition(string name) => Name = name;

        public string Name { get; set; }

        public Func<Func<object>> GetNextErrorStage { get; set; }

        /// <summary>Runs the stage and answers what its GetNextStage returns (a stage, or a delegate that leads to one).</summary>
        public abstract Task<object> Execute(IStageEngine engine);
    }

    public class StageData
    {
        public string Name { get; set; }
        public bool NullHandling { get; set; }
    }

    public class EndData : StageData { }

    public class SubData : StageData { }

    public class WaitData : StageData { }

    public class CommandData : StageData
    {
        public string CommandHandlerType { get; set; }
        public string CommandHandlerName { get; set; }
    }

    public class CRUDData : StageData
    {
        public string Model { get; set; }
        public string Action { get; set; }
    }

    public class StartDefinition : StageDefinition
    {
        public StartDefinition(string name) : base(name) { }

        public Func<Func<object>> GetNextStage { get; set; }

        public override Task<object> Execute(IStageEngine engine) => Task.FromResult<object>(GetNextStage?.Invoke());
    }

    public class EndDefinition : StageDefinition
    {
        public EndDefinition(string name) : base(name) { }

        public Func<EndData, object> GetData { get; set; }

        public override Task<object> Execute(IStageEngine engine) => Task.FromResult(GetData?.Invoke(new EndData { Name = Name }));
    }

    public class TransformDefinition : StageDefinition
    {
        public TransformDefinition(string name) : base(name) { }

        public Func<Func<object>> GetNextStage { get; set; }

        public Func<Task<Func<object>>> GetNextStageAsync { get; set; }

        public override async Task<object> Execute(IStageEngine engine) =>
            GetNextStageAsync != null ? await GetNextStageAsync() : GetNextStage?.Invoke();
    }

    /// <summary>What a Command and a Script stage share: the handler they go to, and the payload GetData builds for it.</summary>
    public abstract class HandledStageDefinition : StageDefinition
    {
        protected HandledStageDefinition(string name) : base(name) { }

        public string CommandHandlerType { get; set; }
        public string CommandHandlerName { get; set; }
        public Func<CommandData, object> GetData { get; set; }
        public Func<Func<object>> GetNextStage { get; set; }

        /// <summary>Sends the payload to the stage's handler and answers its reply.</summary>
        protected abstract Task<JToken> Send(IStageEngine engine, CommandData data, JToken payload);

        public override async Task<object> Execute(IStageEngine engine)
        {
            var data = new CommandData { Name = Name, CommandHandlerType = CommandHandlerType, CommandHandlerName = CommandHandlerName };
            var payload = GetData?.Invoke(data);
            data.CommandHandlerType ??= CommandHandlerType;
            data.CommandHandlerName ??= CommandHandlerName;
            engine.Process.Result = await Send(engine, data, payload == null ? new JObject() : payload as JToken ?? JToken.FromObject(payload));
            return GetNextStage?.Invoke();
        }
    }

    public class CommandDefinition : HandledStageDefinition
    {
        public CommandDefinition(string name, string command) : base(name) => Command = command;

        public string Command { get; set; }

        protected override Task<JToken> Send(IStageEngine engine, CommandData data, JToken payload) => engine.Command(data, Command, payload);
    }

    /// <summary>A command's payload that names one artifact: {"Key": key}.</summary>
    public class KeyData<T>
    {
        public KeyData(T key) => Key = key;

        public T Key { get; set; }
    }

    /// <summary>A bash script for a server's agent.</summary>
    public class ScriptDefinition : HandledStageDefinition
    {
        public ScriptDefinition(string name) : base(name) { }

        public string Script { get; set; }

        protected override Task<JToken> Send(IStageEngine engine, CommandData data, JToken payload) => engine.Script(data, Script, payload);
    }

    /// <summary>A child process, given by its type.</summary>
    public class SubDefinition : StageDefinition
    {
        public SubDefinition(string name, Type processType) : base(name) => ProcessType = processType;

        public Type ProcessType { get; }
        public Func<SubData, object> GetData { get; set; }
        public Func<Func<object>> GetNextStage { get; set; }

        public override async Task<object> Execute(IStageEngine engine)
        {
            engine.Process.Result = await engine.Sub(ProcessType, GetData?.Invoke(new SubData { Name = Name }));
            return GetNextStage?.Invoke();
        }
    }

    /// <summary>A child process, found by its init object and result types.</summary>
    public class SubDefinition<TInit, TResult> : StageDefinition
    {
        public SubDefinition(string name) : base(name) { }

        public Func<SubData, TInit> GetData { get; set; }
        public Func<TResult, Func<object>> GetNextStage { get; set; }

        public override async Task<object> Execute(IStageEngine engine)
        {
            var result = await engine.Sub(typeof(TInit), typeof(TResult), GetData == null ? default : GetData(new SubData { Name = Name }));
            engine.Process.Result = result;
            return GetNextStage?.Invoke(result == null || result.Type == JTokenType.Null ? default : result.ToObject<TResult>());
        }
    }

    /// <summary>A CRUD action of a model by name.</summary>
    public class CRUDDefinition : StageDefinition
    {
        public CRUDDefinition(string name) : base(name) { }

        public CRUDDefinition(string name, string model, string action) : base(name)
        {
            Model = model;
            Action = action;
        }

        public string Model { get; set; }
        public string Action { get; set; }
        public Func<CRUDData, object> GetData { get; set; }
        public Func<Func<object>> GetNextStage { get; set; }

        public override async Task<object> Execute(IStageEngine engine)
        {
            var data = new CRUDData { Name = Name, Model = Model, Action = Action };
            var payload = GetData?.Invoke(data);
            var command = payload == null ? new JObject() : payload as JObject ?? JObject.FromObject(payload);
            if (!data.NullHandling && command["Model"] is JObject model) CRUDReply.WithoutNulls(model);
            engine.Process.Result = await engine.Crud(data.Model, data.Action, command);
            return GetNextStage?.Invoke();
        }
    }

    /// <summary>Parks the process until an event of its type with the stage's key arrives.</summary>
    public class WaitDefinition<TEvent> : StageDefinition
    {
        public WaitDefinition(string name) : base(name) { }

        public Func<WaitData, string> GetData { get; set; }
        public Func<TEvent, Func<object>> GetNextStage { get; set; }

        public override async Task<object> Execute(IStageEngine engine)
        {
            var received = await engine.Wait(typeof(TEvent), GetData?.Invoke(new WaitData { Name = Name }));
            engine.Process.Result = received;
            return GetNextStage?.Invoke(received == null ? default : received.ToObject<TEvent>());
        }
    }

    /// <summary>Raises an event of its type under a key, then goes on.</summary>
    public class EventDefinition<TEvent> : StageDefinition
    {
        public EventDefinition(string name) : base(name) { }

        public Func<string> GetKey { get; set; }
        public Func<StageData, TEvent> GetData { get; set; }
        public Func<Func<object>> GetNextStage { get; set; }

        public override Task<object> Execute(IStageEngine engine)
        {
            engine.Publish(typeof(TEvent), GetKey?.Invoke(), GetData == null ? default : GetData(new StageData { Name = Name }));
            return Task.FromResult<object>(GetNextStage?.Invoke());
        }
    }

    /// <summary>A typed CRUD stage over entity T: its request, the command it makes, and its typed result.</summary>
    public abstract class CRUDStage<T, TRequest, TResult> : StageDefinition
    {
        protected CRUDStage(string name) : base(name) { }

        public Func<CRUDData, TRequest> GetData { get; set; }
        public Func<TResult, Func<object>> GetNextStage { get; set; }

        protected abstract string Action { get; }

        protected abstract JObject CommandOf(TRequest request, CRUDData data);

        public override async Task<object> Execute(IStageEngine engine)
        {
            var data = new CRUDData { Name = Name, Action = Action };
            var command = CommandOf(GetData == null ? default : GetData(data), data);
            var reply = await engine.Crud(typeof(T), data.Action ?? Action, command);
            engine.Process.Result = reply;
            return GetNextStage?.Invoke(CRUDReply.As<TResult>(reply));
        }
    }

    public class CRUDGet<T> : CRUDStage<T, CRUDGetRequest, CRUDModelResult<T>>
    {
        public CRUDGet(string name) : base(name) { }
        protected override string Action => "Get";
        protected override JObject CommandOf(CRUDGetRequest r, CRUDData d) => new() { ["Id"] = JToken.FromObject(r?.Id), ["WithVersion"] = r?.WithVersion ?? false };
    }

    public class CRUDGetAll<T> : CRUDStage<T, CRUDGetAllRequest, CRUDPageResult<T>>
    {
        public CRUDGetAll(string name) : base(name) { }
        protected override string Action => "GetAll";
        protected override JObject CommandOf(CRUDGetAllRequest r, CRUDData d) => new();
    }

    public class CRUDGetList<T> : CRUDStage<T, CRUDGetListRequest, CRUDPageResult<T>>
    {
        public CRUDGetList(string name) : base(name) { }
        protected override string Action => "GetList";
        protected override JObject CommandOf(CRUDGetListRequest r, CRUDData d) => new() { ["Ids"] = JArray.FromObject(r?.Ids ?? []) };
    }

    public class CRUDQuery<T> : CRUDStage<T, CRUDQueryRequest, CRUDPageResult<T>>
    {
        public CRUDQuery(string name) : base(name) { }
        protected override string Action => "QueryFilter";
        protected override JObject CommandOf(CRUDQueryRequest r, CRUDData d) => CRUDReply.Query(r?.Filter, r?.OrderBy, r?.Limit is > 0 ? r.Limit : null, r?.Offset);
    }

    public class CRUDQuerySingle<T> : CRUDStage<T, CRUDQuerySingleRequest, CRUDModelResult<T>>
    {
        public CRUDQuerySingle(string name) : base(name) { }
        protected override string Action => "QueryFilterSingle";
        protected override JObject CommandOf(CRUDQuerySingleRequest r, CRUDData d)
        {
            var command = CRUDReply.Query(r?.Filter, null, null, null);
            command["Default"] = r?.Default ?? false;
            return command;
        }
    }

    public class CRUDQueryFirst<T> : CRUDStage<T, CRUDQueryFirstRequest, CRUDModelResult<T>>
    {
        public CRUDQueryFirst(string name) : base(name) { }
        protected override string Action => "QueryFilterFirst";
        protected override JObject CommandOf(CRUDQueryFirstRequest r, CRUDData d)
        {
            var command = CRUDReply.Query(r?.Filter, r?.OrderBy, null, null);
            command["Default"] = r?.Default ?? false;
            return command;
        }
    }

    public class CRUDQueryProperties<T> : CRUDStage<T, CRUDQueryPropertiesRequest<T>, CRUDPageResult<JObject>>
    {
        public CRUDQueryProperties(string name) : base(name) { }
        protected override string Action => "QueryProperties";
        protected override JObject CommandOf(CRUDQueryPropertiesRequest<T> r, CRUDData d)
        {
            var command = CRUDReply.Query(r?.Filter, r?.OrderBy, r?.Limit is > 0 ? r.Limit : null, null);
            command["Properties"] = new JArray(r?.Properties ?? []);
            return command;
        }
    }

    public class CRUDAdd<T> : CRUDStage<T, T, CRUDModelResult<T>>
    {
        public CRUDAdd(string name) : base(name) { }
        protected override string Action => "Add";
        protected override JObject CommandOf(T entity, CRUDData d) => CRUDReply.Model(entity);
    }

    public class CRUDAddList<T> : CRUDStage<T, T[], CRUDPageResult<T>>
    {
        public CRUDAddList(string name) : base(name) { }
        protected override string Action => "AddList";
        protected override JObject CommandOf(T[] entities, CRUDData d) => new() { ["Models"] = new JArray((entities ?? []).Select(e => CRUDReply.Model(e))) };
    }

    public class CRUDUpdate<T> : CRUDStage<T, CRUDUpdateRequest<T>, CRUDModelResult<T>>
    {
        public CRUDUpdate(string name) : base(name) { }
        protected override string Action => "Update";
        protected override JObject CommandOf(CRUDUpdateRequest<T> r, CRUDData d)
        {
            var model = new JObject { ["Id"] = r.Id == null ? null : JToken.FromObject(r.Id) };
            foreach (var (name, value) in r.Values)
                if (value != null || d.NullHandling)
                    model[name] = value == null ? JValue.CreateNull() : value as JToken ?? JToken.FromObject(value);
            var command = new JObject { ["Model"] = model, ["WithVersion"] = r.WithVersionRequested };
            if (r.Filter != null) command["Filter"] = r.Filter.ToJson();
            if (r.ExpectedVersionValue != null) command["ExpectedVersion"] = r.ExpectedVersionValue;
            return command;
        }
    }

    public class CRUDDelete<T> : CRUDStage<T, CRUDDeleteRequest, CRUDModelResult<T>>
    {
        public CRUDDelete(string name) : base(name) { }
        protected override string Action => "Delete";
        protected override JObject CommandOf(CRUDDeleteRequest r, CRUDData d) => new() { ["Id"] = JToken.FromObject(r?.Id) };
    }
}
