// Platform host stand-in: the program's start. Loads the CRUD models, registers every handler class by its
// command attribute (Autofac), and serves typed commands: one a line, "<command name> <JSON>", each result
// printed as one line of JSON, an error as {"Error":{"Code":...,"Message":...}}.
using System.Reflection;
using Autofac;
using CRUD.Core.Definitions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace Hub.Host
{
    /// <summary>A stand-in service that lives as long as the host: one instance, made when the host starts, disposed with it.</summary>
    public interface IHostService
    {
    }

    public class HubHost : IDisposable
    {
        private readonly Dictionary<string, Type> _handlers = new();
        private readonly object _outputLock = new();

        public HubHost(HubSettings settings, TextWriter output = null)
        {
            Settings = settings;
            Output = output ?? Console.Out;
            var assembly = typeof(HubHost).Assembly;
            Models = CrudServiceManager.Load(assembly, settings.Database);
            Models.CreateTables(settings.Database);

            var builder = new ContainerBuilder();
            builder.RegisterInstance(this);
            builder.RegisterInstance(settings);
            builder.RegisterInstance(Models).As<ICRUDServiceManager>().As<SAL.CRUD.Core.Definitions.ICRUDServiceManager>().AsSelf();
            Engine = new ProcessEngine(this, assembly.GetTypes(), new LocalAgents(this));
            Engine.Ended += Announce;
            builder.RegisterInstance(Engine);
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
                foreach (var name in type.GetCustomAttributes<CommandAttribute>().Select(a => a.Name)
                             .Concat(type.GetCustomAttributes<SAL.Infrastructure.SalCommandNameAttribute>().Select(a => a.CommandName)))
                {
                    _handlers[name] = type;
                    builder.RegisterType(type).AsSelf();
                }
            var services = assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IHostService).IsAssignableFrom(t)).ToList();
            foreach (var type in services)
                builder.RegisterType(type).AsSelf().SingleInstance();
            Container = builder.Build();
            foreach (var type in services)
                Container.Resolve(type);
        }

        public HubSettings Settings { get; }
        public TextWriter Output { get; }
        public CrudServiceManager Models { get; }
        public ProcessEngine Engine { get; }
        public IContainer Container { get; }
        public IReadOnlyDictionary<string, Type> Handlers => _handlers;

        /// <summary>Sends a command to the handler registered under its name and answers its result.</summary>
        public async Task<JObject> Send(string commandName, JObject command, SALContext context = null, ProcessRun caller = null)
        {
            if (!_handlers.TryGetValue(commandName, out var type))
                throw new SALCommandException("CommandNotFound", $"Команда '{commandName}' не зарегистрирована");
            var client = new PublishedAnswer();
            await using var scope = Container.BeginLifetimeScope(b => b.RegisterInstance(client).As<SAL.API.ISalClient>());
            var handler = scope.Resolve(type);
            return handler switch
            {
                IRawCommandHandler raw => await raw.Handle(commandName, command ?? new JObject(), context ?? new SALContext()),
                SAL.API.ICommonCommandHandler2 older => await client.Of(older.Handle(command ?? new JObject(), new SAL.API.CommandContext(), new SAL.API.ExecutingContext())),
                _ => throw new SALCommandException("HandlerNotConfigured", $"Класс '{type.Name}' команды '{commandName}' не обрабатывает команды")
            };
        }

        /// <summary>Runs one typed line, "<command name> <JSON>", and answers what is printed for it.</summary>
        public async Task<string> Run(string line)
        {
            line = line?.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith('#')) return null;
            var space = line.IndexOfAny([' ', '\t']);
            var name = space < 0 ? line : line[..space];
            var json = space < 0 ? "" : line[(space + 1)..].Trim();
            var typed = _typed = new TypedLine();
            JToken result;
            try
            {
                var command = json.Length == 0 ? new JObject() : JObject.Parse(json);
                result = await Send(name, command);
            }
            catch (Exception e)
            {
                result = ErrorOf(e);
            }
            var text = (result ?? new JObject()).ToString(Formatting.None);
            Print(text);
            typed.Printed.TrySetResult();
            return text;
        }

        /// <summary>A typed line in progress: when it began, and whether its answer is printed.</summary>
        private sealed class TypedLine
        {
            public long Began { get; } = System.Diagnostics.Stopwatch.GetTimestamp();
            public TaskCompletionSource Printed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private TypedLine _typed;

        /// <summary>Prints the end of a run that an Async front handler started.</summary>
        private void Announce(ProcessRun run, ELTATIX.Common.Definitions.Process.ProcessOutcome outcome)
        {
            if (!run.Announce) return;
            var end = new JObject { ["ProcessId"] = run.Id };
            if (outcome.Success) end["Result"] = outcome.Result;
            else end["Error"] = new JObject { ["Code"] = outcome.Error?.Code, ["Message"] = outcome.Error?.Message };
            // a run started by the line being answered ends after that answer (its process id) is printed
            var typed = _typed;
            if (typed != null && run.Started >= typed.Began) typed.Printed.Task.Wait();
            Print(end.ToString(Formatting.None));
        }

        public void Print(string text)
        {
            lock (_outputLock) Output.WriteLine(text);
        }

        public static JObject ErrorOf(Exception e)
        {
            while (e is AggregateException or TargetInvocationException && e.InnerException != null) e = e.InnerException;
            var (code, message) = e switch
            {
                SALCommandException c => (c.Code, c.Message),
                JsonException j => ("InvalidJson", j.Message),
                _ => ("InternalError", e.Message)
            };
            return new JObject { ["Error"] = new JObject { ["Code"] = code, ["Message"] = message } };
        }

        public void Dispose() => Container.Dispose();

        public static async Task<int> Main(string[] args)
        {
            using var host = new HubHost(HubSettings.Load());
            if (args.Length > 0)
            {
                var text = await host.Run(string.Join(' ', args));
                await host.Engine.Idle();
                return text != null && text.StartsWith("{\"Error\"") ? 1 : 0;
            }
            string line;
            while ((line = Console.ReadLine()) != null)
                await host.Run(line);
            await host.Engine.Idle();
            return 0;
        }
    }
}
