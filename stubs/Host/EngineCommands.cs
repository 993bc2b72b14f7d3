// Platform host stand-in: the process engine's own commands, and the agents of servers while none is reachable.
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace Hub.Host
{
    /// <summary>ELTATIX.Start: starts a process by name and answers its id at once ({command, initObject} or {Process, InitObject});
    /// typed by a user, the host prints the process's end result when it ends.</summary>
    [Command("ELTATIX.Start", Exposure.Internal)]
    public class StartProcessCommand : IRawCommandHandler
    {
        private readonly ProcessEngine _engine;

        public StartProcessCommand(ProcessEngine engine) => _engine = engine;

        public Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var name = (string)(command.GetValue("Process", StringComparison.OrdinalIgnoreCase) ?? command.GetValue("command", StringComparison.OrdinalIgnoreCase));
            var init = command.GetValue("InitObject", StringComparison.OrdinalIgnoreCase) ?? new JObject();
            var run = _engine.Start(name, init, context?.AuthId, context?.ProcessId == null);
            return Task.FromResult(new JObject { ["ProcessId"] = run.Id });
        }
    }

    /// <summary>No server agent is reachable: every agent command and script fails.</summary>
    public class UnavailableAgents : IServerAgents
    {
        public Task<JToken> Command(string agent, string command, JToken payload) =>
            throw new SALCommandException("AgentUnavailable", $"Агент '{agent}' недоступен");

        public Task<JToken> Script(string agent, string script, JToken payload) =>
            throw new SALCommandException("AgentUnavailable", $"Агент '{agent}' недоступен");
    }
}
