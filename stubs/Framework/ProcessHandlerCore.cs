// Stand-in for the platform's front process handlers, ProcessHandler.Core (missing framework): the front config of a
// command, and the Execute and Async front handlers that check the command against its CommandDto and start its process
// on the host's engine.
using Autofac;
using Hub.Host;
using Newtonsoft.Json.Linq;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace ProcessHandler.Core.Settings
{
    public class ErrorConfig
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }

    /// <summary>A front command: the process it starts, how (Execute or Async), and its command, result and error DTOs.</summary>
    public class FrontProcessConfig
    {
        public string Method { get; set; }
        public string HandlerType { get; set; }
        public string ProcessName { get; set; }
        public bool SaveManual { get; set; }
        public bool SaveCompleted { get; set; }
        public PropertyConfig[] CommandDto { get; set; }
        public PropertyConfig[] ResultDto { get; set; }
        public ErrorConfig[] ErrorsDto { get; set; }
    }
}

namespace ProcessHandler.Core.Implementations.Front
{
    public abstract class BaseFrontHandler : IRawCommandHandler
    {
        protected BaseFrontHandler(ILifetimeScope scope, FrontProcessConfig config)
        {
            Scope = scope;
            Config = config;
        }

        protected ILifetimeScope Scope { get; }
        public FrontProcessConfig Config { get; }

        public abstract Task<JObject> Handle(string commandName, JObject command, SALContext context);

        protected ProcessRun Start(JObject command, SALContext context, bool announce)
        {
            SchemaValidation.Validate(Config.CommandDto, command);
            return Scope.Resolve<ProcessEngine>().Start(Config.ProcessName, command, context?.AuthId, announce);
        }
    }

    /// <summary>Runs the process to its end and answers its result, or its error code and message.</summary>
    public abstract class BaseFrontHandlerExecute : BaseFrontHandler
    {
        protected BaseFrontHandlerExecute(ILifetimeScope scope, FrontProcessConfig config) : base(scope, config)
        {
        }

        public override async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var outcome = await Start(command, context, false).Completion;
            if (!outcome.Success) throw new SALCommandException(outcome.Error.Code, outcome.Error.Message, outcome.Error.Properties);
            return outcome.Result as JObject ?? new JObject { ["Result"] = outcome.Result };
        }
    }

    /// <summary>Starts the process and answers its id at once; the host prints its end result when it ends.</summary>
    public abstract class BaseFrontHandlerAsync : BaseFrontHandler
    {
        protected BaseFrontHandlerAsync(ILifetimeScope scope, FrontProcessConfig config) : base(scope, config)
        {
        }

        public override Task<JObject> Handle(string commandName, JObject command, SALContext context) =>
            Task.FromResult(new JObject { ["ProcessId"] = Start(command, context, true).Id });
    }
}
