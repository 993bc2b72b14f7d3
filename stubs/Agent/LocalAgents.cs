// Stand-in for the servers' agents (CommandHandlerType "Server.Agent": builder_main and each server's own agent, by name),
// which are other programs on other machines. Each agent is a folder under the root the settings name (Agents.Root);
// the folder stands for the agent's machine: the paths its scripts name under /var/lib, /deploy and /opt are taken
// inside it. A script runs locally with bash, its arguments, the named secrets from settings (Agents.Secrets) as
// environment variables, and its log kept at /var/lib/sal-agent/operations/<log name>.log; the answer carries the
// log's tail (Agents.TailLines, 15 as the processes expect). A non-zero exit or a timeout fails the stage (ScriptFailed).
// Commands: Server.Operation.GetLog reads a chunk of a log; Server.Contour.Execute hands the inner command to the
// contour, which runs this same platform (this program's handlers and service stand-ins); Server.Contour.UpdateService
// runs the deploy folder's update-service.sh. A server's agent folder (not builder_main's) holds, where it has none, the
// stand-in of the deploy folder that Hub.Servers.Deploy.Sync leaves on a server (stubs/Agent/deploy, copied beside the
// program). A command handed to a contour carries which contour it reaches (ContourContext).
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ELTATIX.Common.Definitions.Stages.Definitions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Hub.Services;
using SAL.Abstractions;

namespace Hub.Host
{
    /// <summary>The context of a command that a server's agent hands to a contour: the agent and the contour's tag.</summary>
    public class ContourContext : SALContext
    {
        public string Agent { get; init; }
        public string Contour { get; init; }
    }

    public class LocalAgents : IServerAgents
    {
        private const string OperationsDir = "/var/lib/sal-agent/operations";
        private const int ChunkSize = 64 * 1024;

        // The payload key spellings of the processes (case is ignored), by what they carry
        private static readonly string[] ArgsKeys = ["Args", "BaseArgs", "Arguments", "ScriptArgs", "Entities", "Parameters", "Item1"];
        private static readonly string[] SecretKeys = ["Secrets", "SecretKeys", "SecretNames", "SecretVars", "Env", "Passwords", "Names", "Variables", "EnvironmentVariables", "PropertyNames"];
        private static readonly string[] TimeoutKeys = ["Timeout", "MaxTime", "ScriptTimeout", "StartTimeOut", "CommandTimeout", "Expiration", "Retention", "Ttl", "Expire", "Item4"];
        private static readonly string[] LogKeys = ["LogName", "LogFile", "AppName", "Token", "Operation", "RequestId", "CorrelationId", "LogStreamName", "ExecutionId", "IdempotentKey", "ClientName", "EntityId", "RetryKey", "GroupKey", "Workdir", "WorkingDir", "JobName", "ProcessInstanceName", "Item2"];
        private static readonly string[] StepKeys = ["Step", "Task", "Command", "CommandName", "Action", "Pipeline", "Title", "ScriptFunction", "ProcessStateName", "From", "TaskName", "ReportStage", "CommandStatus", "DefaultCommand", "Term", "HandlerName", "LogStreamKey", "Item3"];
        private static readonly string[] InputKeys = ["JSONInput", "Input"];
        private static readonly string[] ContourKeys = ["Contour", "ContourName", "Tag"];
        private static readonly string[] InnerCommandKeys = ["Command", "HandlerName", "Handler", "Name", "Event"];
        private static readonly string[] InnerBodyKeys = ["Args", "Inputs", "Request", "Body", "Data"];
        private static readonly string[] PathKeys = ["LogFile", "Path", "File"];
        private static readonly string[] OffsetKeys = ["Offset"];
        private static readonly Regex MachinePath = new(@"(?<![\w.$/}~\]])/(?=(var/lib|deploy|opt)(?![\w.-]))", RegexOptions.Compiled);

        private readonly HubHost _host;
        private readonly object _logLock = new();
        private readonly object _deployLock = new();
        private long _runs;

        public LocalAgents(HubHost host)
        {
            _host = host;
            var settings = host.Settings;
            Root = Path.GetFullPath(settings.Get("Agents.Root") ?? Path.Combine(Path.GetTempPath(), "hub-agents"), AppContext.BaseDirectory);
            DefaultTimeout = TimeoutOf(settings.Section("Agents.Timeout")) ?? TimeSpan.FromMinutes(10);
            TailLines = int.TryParse(settings.Get("Agents.TailLines"), out var lines) && lines > 0 ? lines : 15;
            Secrets = settings.Section("Agents.Secrets") as JObject ?? new JObject();
        }

        public string Root { get; }
        public TimeSpan DefaultTimeout { get; }
        public int TailLines { get; }
        public JObject Secrets { get; }

        /// <summary>The folder that stands for an agent's machine.</summary>
        public string Home(string agent)
        {
            if (string.IsNullOrWhiteSpace(agent) || agent.Contains('/') || agent.Contains('\\') || agent.StartsWith('.'))
                throw new SALCommandException("AgentUnavailable", $"Агент '{agent}' недоступен");
            var home = Path.Combine(Root, agent);
            Directory.CreateDirectory(home);
            if (agent != "builder_main") Deploy(Path.Combine(home, "deploy"));
            return home;
        }

        /// <summary>The deploy folder's stand-in, placed in a server's agent folder that has none.</summary>
        private void Deploy(string deploy)
        {
            var from = Path.Combine(AppContext.BaseDirectory, "stubs/Agent/deploy");
            lock (_deployLock)
            {
                if (Directory.Exists(deploy)) return;
                foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                {
                    var to = Path.Combine(deploy, Path.GetRelativePath(from, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    File.Copy(file, to);
                }
            }
        }

        /// <summary>A path on the agent's machine, as it lies in its folder.</summary>
        public string Local(string agent, string path) =>
            path.StartsWith('/') ? Home(agent) + path : Path.Combine(Home(agent), OperationsDir.TrimStart('/'), path);

        public async Task<JToken> Script(string agent, string script, JToken payload)
        {
            var request = Payload(payload);
            var step = Text(request.Pick(StepKeys));
            var logName = Text(request.Pick(LogKeys)) ?? $"{step ?? "script"}_{DateTime.UtcNow:yyyyMMddHHmmss}_{Interlocked.Increment(ref _runs)}";
            var run = await Run(agent, script, Strings(request.Pick(ArgsKeys)), Strings(request.Pick(SecretKeys)),
                Text(request.Pick(InputKeys)), logName, step, TimeoutOf(request.Pick(TimeoutKeys)) ?? DefaultTimeout);
            if (run.TimedOut || run.ExitCode != 0)
            {
                var why = run.TimedOut ? $"не завершился за {run.Timeout}" : $"завершился с кодом {run.ExitCode}";
                throw new StageFailedException(SALError.Create("ScriptFailed",
                    $"Скрипт агента '{agent}'{(step == null ? "" : $" ({step})")} {why}; лог {run.LogFile}:\n{run.LogTail}",
                    new { run.LogFile, run.ExitCode, run.LogTail }));
            }
            return Answer(run);
        }

        public async Task<JToken> Command(string agent, string command, JToken payload)
        {
            var request = Payload(payload);
            switch (command)
            {
                case "Server.Operation.GetLog":
                    return GetLog(agent, Text(request.Pick(PathKeys)), (long?)request.Pick(OffsetKeys) ?? 0);
                case "Server.Contour.Execute":
                    return await Execute(agent, request);
                case "Server.Contour.UpdateService":
                    {
                        var project = Text(request.Pick(["Project"]));
                        var contour = Text(request.Pick(["Contour"]));
                        var service = Text(request.Pick(["Service"]));
                        var run = await Run(agent, "set -euo pipefail\n/deploy/scripts/update-service.sh \"$@\"",
                            [project, contour, service, Text(request.Pick(["Version"]))], [], null,
                            $"update_service_{project}-{contour}_{service}", command, TimeoutOf(request.Pick(TimeoutKeys)) ?? DefaultTimeout);
                        return Answer(run);
                    }
                default:
                    throw new SALCommandException("CommandNotFound", $"Агент '{agent}' не знает команды '{command}'");
            }
        }

        /// <summary>A chunk of a log from an offset: {Exists, Chunk, Offset (of the next chunk), Size}.</summary>
        private JObject GetLog(string agent, string path, long offset)
        {
            if (string.IsNullOrEmpty(path))
                throw new SALCommandException("ValidationFailed", "Не указан лог");
            var file = Local(agent, path);
            if (!File.Exists(file))
                return new JObject { ["Exists"] = false, ["Chunk"] = "", ["Offset"] = offset, ["Size"] = 0 };
            lock (_logLock)
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var start = Math.Clamp(offset, 0, stream.Length);
                stream.Position = start;
                var buffer = new byte[(int)Math.Min(ChunkSize, stream.Length - start)];
                var read = stream.Read(buffer, 0, buffer.Length);
                return new JObject
                {
                    ["Exists"] = true,
                    ["Chunk"] = Encoding.UTF8.GetString(buffer, 0, read),
                    ["Offset"] = start + read,
                    ["Size"] = stream.Length
                };
            }
        }

        /// <summary>The contour runs this same platform: its command goes to this program's handler of that name.</summary>
        private async Task<JObject> Execute(string agent, JObject request)
        {
            Home(agent);
            var inner = Text(request.Pick(InnerCommandKeys))
                ?? throw new SALCommandException("ValidationFailed", $"Агенту '{agent}' не указана команда контура");
            var body = request.Pick(InnerBodyKeys);
            var command = body as JObject ?? (body == null || body.Type == JTokenType.Null ? new JObject() : new JObject { ["Value"] = body });
            var timeout = TimeoutOf(request.Pick(TimeoutKeys)) ?? DefaultTimeout;
            try
            {
                var response = await _host.Send(inner, command, new ContourContext { Agent = agent, Contour = Text(request.Pick(ContourKeys)) }).WaitAsync(timeout);
                return new JObject { ["Success"] = true, ["Contour"] = Text(request.Pick(ContourKeys)), ["Response"] = response };
            }
            catch (TimeoutException)
            {
                throw new SALCommandException("ContourTimeout", $"Контур '{Text(request.Pick(ContourKeys))}' не ответил на '{inner}' за {timeout}");
            }
        }

        private static JObject Answer(ScriptRun run) => new()
        {
            ["Success"] = run.ExitCode == 0 && !run.TimedOut,
            ["ExitCode"] = run.ExitCode,
            ["LogName"] = run.LogName,
            ["LogFile"] = run.LogFile,
            ["LogTail"] = run.LogTail
        };

        private sealed class ScriptRun
        {
            public int ExitCode { get; init; }
            public bool TimedOut { get; init; }
            public TimeSpan Timeout { get; init; }
            public string LogName { get; init; }
            public string LogFile { get; init; }
            public string LogTail { get; init; }
        }

        private async Task<ScriptRun> Run(string agent, string script, IReadOnlyList<string> args, IReadOnlyList<string> secrets,
            string input, string logName, string step, TimeSpan timeout)
        {
            var home = Home(agent);
            logName = Regex.Replace(logName, @"[^\w.@+-]", "_");
            var logFile = $"{OperationsDir}/{logName}.log";
            var log = Local(agent, logFile);
            Directory.CreateDirectory(Path.GetDirectoryName(log)!);
            var scriptsDir = Path.Combine(home, "scripts");
            Directory.CreateDirectory(scriptsDir);
            var scriptFile = Path.Combine(scriptsDir, logName + ".sh");
            await File.WriteAllTextAsync(scriptFile, MachinePath.Replace(script ?? "", home + "/"));

            var start = new ProcessStartInfo("bash")
            {
                WorkingDirectory = home,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            start.ArgumentList.Add(scriptFile);
            foreach (var arg in args) start.ArgumentList.Add(arg ?? "");
            foreach (var name in start.Environment.Keys.Where(k => k.StartsWith("HUB_")).ToList()) start.Environment.Remove(name);
            start.Environment["HOME"] = home;
            foreach (var name in secrets)
                start.Environment[name] = (string)Secrets[name] ?? "";

            var tail = new Queue<string>();
            void Line(string line)
            {
                if (line == null) return;
                lock (_logLock)
                {
                    File.AppendAllText(log, line + "\n");
                    tail.Enqueue(line);
                    while (tail.Count > TailLines) tail.Dequeue();
                }
            }
            lock (_logLock)
                File.AppendAllText(log, $"$ {(step == null ? "" : step + ": ")}bash {scriptFile}{string.Concat(args.Select(a => " " + Quote(a)))}\n");

            using var process = new Process { StartInfo = start };
            process.OutputDataReceived += (_, e) => Line(e.Data);
            process.ErrorDataReceived += (_, e) => Line(e.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                if (input != null) await process.StandardInput.WriteAsync(input);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // the script does not read its input
            }
            var timedOut = false;
            using (var expiry = new CancellationTokenSource(timeout))
            {
                try
                {
                    await process.WaitForExitAsync(expiry.Token);
                }
                catch (OperationCanceledException)
                {
                    timedOut = true;
                    process.Kill(true);
                }
            }
            process.WaitForExit();
            if (timedOut) Line($"-- остановлен: не завершился за {timeout}");
            string text;
            lock (_logLock) text = string.Join("\n", tail);
            return new ScriptRun
            {
                ExitCode = timedOut ? -1 : process.ExitCode,
                TimedOut = timedOut,
                Timeout = timeout,
                LogName = logName,
                LogFile = logFile,
                LogTail = text
            };
        }

        private static string Quote(string arg) =>
            arg != null && Regex.IsMatch(arg, @"^[\w./:@=+-]+$") ? arg : "'" + (arg ?? "").Replace("'", "'\\''") + "'";

        /// <summary>A payload as an object: anonymous objects and tuples arrive serialised (a tuple as Item1..ItemN).</summary>
        private static JObject Payload(JToken payload) => payload as JObject ?? new JObject { ["Item1"] = payload };

        private static string Text(JToken token) => token switch
        {
            null => null,
            JValue { Type: JTokenType.Null } => null,
            JValue value => Convert.ToString(value.Value, CultureInfo.InvariantCulture),
            _ => token.ToString(Formatting.None)
        };

        private static List<string> Strings(JToken token) => token switch
        {
            null => [],
            JArray array => array.Select(x => Text(x) ?? "").ToList(),
            _ => [Text(token)]
        };

        private static TimeSpan? TimeoutOf(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type is JTokenType.Integer or JTokenType.Float) return TimeSpan.FromSeconds((double)token);
            var text = (string)token;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) return TimeSpan.FromSeconds(seconds);
            return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var span) ? span : null;
        }
    }
}
