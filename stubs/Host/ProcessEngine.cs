// Platform host stand-in: the process engine. Finds every [Process] class of the build, and runs a process from
// Start() to an EndDefinition, each stage by its kind (CRUD stages through the model executors, Command stages to a
// handler of this program or to a server's agent, Script stages to the agent, Sub stages as child processes found by
// type, Wait and Event parked and resumed in memory). A failed stage sets the process's Error and goes to its
// GetNextErrorStage; without one the process fails with that error.
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using CRUD.Core.Contract;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace Hub.Host
{
    /// <summary>One run of a process.</summary>
    public class ProcessRun
    {
        public long Id { get; init; }
        public string Name { get; init; }
        public ProcessBase Process { get; set; }
        public ProcessRun Parent { get; init; }
        public bool Announce { get; init; }
        public Task<ProcessOutcome> Completion { get; set; }
        /// <summary>When the run was started (Stopwatch ticks).</summary>
        public long Started { get; } = System.Diagnostics.Stopwatch.GetTimestamp();
        /// <summary>The key of the event the run is parked on, while it waits.</summary>
        public string WaitingFor { get; set; }
    }

    /// <summary>The servers' agents, as the engine reaches them (Server.Agent commands and scripts).</summary>
    public interface IServerAgents
    {
        Task<JToken> Command(string agent, string command, JToken payload);
        Task<JToken> Script(string agent, string script, JToken payload);
    }

    public class ProcessEngine
    {
        private const int MaxStages = 10000;
        private readonly HubHost _host;
        private readonly Dictionary<string, Type> _processes = new();
        private readonly ConcurrentDictionary<long, ProcessRun> _running = new();
        private readonly object _eventsLock = new();
        private readonly Dictionary<string, List<TaskCompletionSource<JToken>>> _waiting = new();
        private readonly Dictionary<string, Queue<JToken>> _pending = new();
        private long _nextId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public ProcessEngine(HubHost host, IEnumerable<Type> types, IServerAgents agents)
        {
            _host = host;
            Agents = agents;
            foreach (var type in types.Where(t => typeof(ProcessBase).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var name = type.GetCustomAttribute<ProcessAttribute>()?.ProcessId;
                if (name != null) _processes[name] = type;
            }
        }

        public IServerAgents Agents { get; }
        public IReadOnlyDictionary<string, Type> Processes => _processes;

        /// <summary>Raised when a run ends, with how it ended.</summary>
        public event Action<ProcessRun, ProcessOutcome> Ended;

        public ProcessRun Start(string name, JToken initObject, long? authId, bool announce = false, ProcessRun parent = null)
        {
            if (name == null || !_processes.TryGetValue(name, out var type))
                throw new SALCommandException("ProcessNotFound", $"Процесс '{name}' не найден");
            return Start(type, initObject, authId, announce, parent);
        }

        public ProcessRun Start(Type type, JToken initObject, long? authId, bool announce, ProcessRun parent)
        {
            var run = new ProcessRun
            {
                Id = Interlocked.Increment(ref _nextId),
                Name = type.GetCustomAttribute<ProcessAttribute>()?.ProcessId ?? type.Name,
                Parent = parent,
                Announce = announce
            };
            _running[run.Id] = run;
            run.Completion = Task.Run(async () =>
            {
                ProcessOutcome outcome;
                try
                {
                    outcome = await Run(run, type, initObject, authId);
                }
                catch (Exception e)
                {
                    outcome = new ProcessOutcome { Error = ErrorOf(e) };
                }
                Ended?.Invoke(run, outcome);
                _running.TryRemove(run.Id, out _);
                return outcome;
            });
            return run;
        }

        /// <summary>The process class whose init object and result have these types.</summary>
        public Type Find(Type initType, Type resultType) =>
            _processes.Values.FirstOrDefault(t => Typed(t) is { } args && args[0] == initType && args[2] == resultType)
            ?? throw new StageFailedException(SALError.Create("ProcessNotFound", $"Нет процесса с {initType.Name} и {resultType.Name}"));

        private static Type[] Typed(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(BaseTypedProcess<,,>)) return t.GetGenericArguments();
            return null;
        }

        /// <summary>Completes when no process is running but those parked on a Wait.</summary>
        public async Task Idle()
        {
            while (_running.Values.Any(r => r.WaitingFor == null))
                await Task.Delay(20);
        }

        private async Task<ProcessOutcome> Run(ProcessRun run, Type type, JToken initObject, long? authId)
        {
            var session = new JObject { ["ProcessId"] = run.Id };
            if (authId != null) session["AuthId"] = authId; // no caller: no AuthId (processes read a missing one as "system")
            if (run.Parent != null) session["ParentProcessId"] = run.Parent.Id;
            ProcessBase process;
            try
            {
                process = (ProcessBase)Activator.CreateInstance(type, initObject ?? new JObject(), session);
                Validate(process.InitObjectValue);
            }
            catch (Exception e)
            {
                return new ProcessOutcome { Error = SALError.Create("ValidationFailed", (e.InnerException ?? e).Message) };
            }
            run.Process = process;
            var stages = new StageEngine(this, _host, run);
            var stage = process.StartStage();
            for (var count = 0; ; count++)
            {
                if (stage == null)
                    return new ProcessOutcome { Error = process.Error ?? SALError.Create("NoNextStage", $"Процессу '{run.Name}' не указана следующая стадия") };
                if (count > MaxStages)
                    return new ProcessOutcome { Error = SALError.Create("StageLimitReached", $"Процесс '{run.Name}' прошёл больше {MaxStages} стадий") };
                object next;
                try
                {
                    next = await ((StageDefinition)stage).Execute(stages);
                    if (stage is EndDefinition)
                        return next as ProcessOutcome ?? new ProcessOutcome { Success = true, Result = next == null ? null : JToken.FromObject(next) };
                }
                catch (Exception e)
                {
                    process.Error = ErrorOf(e);
                    if (stage is EndDefinition) return new ProcessOutcome { Error = process.Error };
                    try
                    {
                        next = ((StageDefinition)stage).GetNextErrorStage?.Invoke();
                    }
                    catch (Exception inner)
                    {
                        process.Error = ErrorOf(inner);
                        next = null;
                    }
                    if (next == null) return new ProcessOutcome { Error = process.Error };
                }
                stage = Unwrap(next);
            }
        }

        private static void Validate(object initObject)
        {
            if (initObject == null) return;
            var results = new List<ValidationResult>();
            if (!Validator.TryValidateObject(initObject, new ValidationContext(initObject), results, true))
                throw new ValidationException(string.Join("; ", results.Select(r => r.ErrorMessage)));
        }

        /// <summary>What a GetNextStage returned, followed through delegates to the stage it leads to.</summary>
        private static IStageDefinition Unwrap(object next)
        {
            for (var depth = 0; next is Delegate d && depth < 16; depth++)
                next = d.DynamicInvoke();
            return next as IStageDefinition;
        }

        public static SALError ErrorOf(Exception e)
        {
            while (e is TargetInvocationException or AggregateException && e.InnerException != null) e = e.InnerException;
            return e switch
            {
                StageFailedException f => f.Error,
                SALCommandException c => SALError.Create(c.Code, c.Message, c.Details),
                JsonException j => SALError.Create("ValidationFailed", j.Message),
                _ => SALError.Create("StageFailed", $"{e.GetType().Name}: {e.Message}")
            };
        }

        private static string EventKey(Type type, string key) => type.FullName + "|" + key;

        public async Task<JToken> Wait(ProcessRun run, Type eventType, string key)
        {
            var id = EventKey(eventType, key);
            TaskCompletionSource<JToken> waiter;
            lock (_eventsLock)
            {
                if (_pending.TryGetValue(id, out var queue) && queue.Count > 0)
                    return queue.Dequeue();
                waiter = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
                if (!_waiting.TryGetValue(id, out var list)) _waiting[id] = list = new();
                list.Add(waiter);
            }
            run.WaitingFor = id;
            try
            {
                return await waiter.Task;
            }
            finally
            {
                run.WaitingFor = null;
            }
        }

        /// <summary>Hands an event to every run waiting on its type and key, or keeps it for the next that waits.</summary>
        public void Publish(Type eventType, string key, JToken data)
        {
            var id = EventKey(eventType, key);
            List<TaskCompletionSource<JToken>> waiters;
            lock (_eventsLock)
            {
                if (!_waiting.Remove(id, out waiters))
                {
                    if (!_pending.TryGetValue(id, out var queue)) _pending[id] = queue = new();
                    queue.Enqueue(data);
                    return;
                }
            }
            foreach (var waiter in waiters) waiter.TrySetResult(data);
        }

        /// <summary>The engine as one run's stages see it.</summary>
        private sealed class StageEngine : IStageEngine
        {
            private readonly ProcessEngine _engine;
            private readonly HubHost _host;
            private readonly ProcessRun _run;

            public StageEngine(ProcessEngine engine, HubHost host, ProcessRun run)
            {
                _engine = engine;
                _host = host;
                _run = run;
            }

            public ProcessBase Process => _run.Process;

            public async Task<JObject> Crud(string model, string action, JObject command)
            {
                var executor = _host.Models.GetService(model)
                    ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель '{model}' не загружена в рантайме");
                var reply = await executor.ExecuteAsync(action, command) ?? new JObject();
                if (reply["Model"] == null && reply.Properties().FirstOrDefault(p => p.Value is JObject || p.Value.Type == JTokenType.Null) is { } single)
                    reply["Model"] = single.Value.DeepClone();
                if (reply["Models"] == null && reply.Properties().FirstOrDefault(p => p.Value is JArray) is { } list)
                    reply["Models"] = list.Value.DeepClone();
                return reply;
            }

            public async Task<JObject> Crud(Type entityType, string action, JObject command)
            {
                var model = _host.Models.ModelOf(entityType)
                    ?? throw new SALCommandException("ModelNotLoaded", $"CRUD-модель сущности '{entityType.Name}' не загружена в рантайме");
                var key = _host.Models.Repositories[model].Config.KeyName ?? "Id";
                if (key != "Id")
                {
                    RenameKey(action == "Add" ? command : command["Model"], "Id", key);
                    foreach (var item in (command["Models"] as JArray ?? new JArray()).OfType<JObject>()) RenameKey(item, "Id", key);
                }
                var reply = await Crud(model, action, command);
                if (key != "Id")
                {
                    // the entity's own JSON name of its key: "Id", or the name its JsonProperty gives (ArtifactEntity: type_name)
                    var entityKey = entityType.GetProperty("Id")?.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName ?? "Id";
                    RenameKey(reply["Model"], key, entityKey);
                    foreach (var item in (reply["Models"] as JArray ?? new JArray()).OfType<JObject>()) RenameKey(item, key, entityKey);
                }
                return reply;
            }

            private static void RenameKey(JToken token, string from, string to)
            {
                if (token is JObject o && o.Property(from) is { } p && o.Property(to) == null)
                {
                    p.Remove();
                    o[to] = p.Value;
                }
            }

            public Task<JToken> Command(CommandData data, string command, JToken payload)
            {
                if (data?.CommandHandlerType == "Server.Agent")
                    return _engine.Agents.Command(data.CommandHandlerName, command, payload);
                return Send(command, payload);
            }

            private async Task<JToken> Send(string command, JToken payload) =>
                await _host.Send(command, payload as JObject ?? new JObject { ["Value"] = payload }, new SALContext { AuthId = (long?)_run.Process.Session["AuthId"], ProcessId = _run.Id }, _run);

            public Task<JToken> Script(CommandData data, string script, JToken payload) =>
                _engine.Agents.Script(data?.CommandHandlerName, script, payload);

            public async Task<JToken> Sub(Type processType, object initObject)
            {
                var child = _engine.Start(processType, initObject == null ? new JObject() : JToken.FromObject(initObject), (long?)_run.Process.Session["AuthId"], false, _run);
                var outcome = await child.Completion;
                if (!outcome.Success) throw new StageFailedException(outcome.Error);
                return outcome.Result;
            }

            public Task<JToken> Sub(Type initType, Type resultType, object initObject) => Sub(_engine.Find(initType, resultType), initObject);

            public Task<JToken> Wait(Type eventType, string key) => _engine.Wait(_run, eventType, key);

            public void Publish(Type eventType, string key, object data) =>
                _engine.Publish(eventType, key, data == null ? JValue.CreateNull() : JToken.FromObject(data));
        }
    }
}
