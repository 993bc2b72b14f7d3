// Platform host stand-in: the process engine's own commands.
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
}
