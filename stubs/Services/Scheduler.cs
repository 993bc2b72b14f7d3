// Stand-in for the platform's scheduler service (Scheduler.Run): runs a job now. A job is named by the settings'
// Scheduler:Jobs (job name -> process name), or is a process's own name; the job's process starts on this host's
// engine with the run's Data as its InitObject and the run itself as InitObject.Scheduler. With Wait the command
// answers when the last attempt ends (Retry.Attempts, Retry.DelaySeconds), with its result or its error.
using System.Collections.Concurrent;
using Hub.Host;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace Hub.Services
{
    /// <summary>The scheduler's runs, kept in memory.</summary>
    public sealed class SchedulerRuns : IHostService
    {
        private readonly HubHost _host;
        private long _nextId;

        public SchedulerRuns(HubHost host) => _host = host;

        public ConcurrentDictionary<long, JObject> Runs { get; } = new();

        /// <summary>The process a job names.</summary>
        public string ProcessOf(string job)
        {
            if (string.IsNullOrEmpty(job)) throw new SALCommandException("ValidationFailed", "Не задано задание планировщика");
            var process = (string)_host.Settings.Section("Scheduler.Jobs")?[job] ?? job;
            return _host.Engine.Processes.ContainsKey(process) ? process
                : throw new SALCommandException("JobNotFound", $"Задание планировщика '{job}' не найдено");
        }

        public async Task<JObject> Run(JObject command, long? authId)
        {
            var job = command.Text("Process", "Job", "Name");
            var process = ProcessOf(job);
            var retry = command.Pick("Retry") as JObject;
            var attempts = Math.Max(1, (int?)retry?.Pick("Attempts", "MaxAttempts", "Count") ?? 1);
            var delay = TimeSpan.FromSeconds((double?)retry?.Pick("DelaySeconds", "Delay") ?? 0);
            var wait = (bool?)command.Pick("Wait") ?? false;
            var id = Interlocked.Increment(ref _nextId);
            var run = new JObject { ["RunId"] = id, ["Job"] = job, ["Process"] = process, ["Status"] = "running", ["Attempts"] = 0, ["StartedAt"] = DateTime.UtcNow };
            Runs[id] = run;
            var work = Attempts(run, command.Pick("Data", "InitObject") as JObject ?? new JObject(), attempts, delay, authId);
            if (!wait) return new JObject { ["RunId"] = id, ["Status"] = "queued" };
            await work;
            if ((string)run["Status"] == "failed")
                throw new SALCommandException((string)run["Error"]?["Code"] ?? "JobFailed", (string)run["Error"]?["Message"] ?? $"Задание '{job}' не выполнено");
            return new JObject { ["RunId"] = id, ["Status"] = run["Status"], ["Attempts"] = run["Attempts"], ["Result"] = run["Result"]?.DeepClone() };
        }

        private async Task Attempts(JObject run, JObject data, int attempts, TimeSpan delay, long? authId)
        {
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                var init = (JObject)data.DeepClone();
                init["Scheduler"] = new JObject { ["RunId"] = run["RunId"], ["Job"] = run["Job"], ["Attempt"] = attempt, ["StartedAt"] = DateTime.UtcNow };
                run["Attempts"] = attempt;
                var outcome = await _host.Engine.Start((string)run["Process"], init, authId).Completion;
                if (outcome.Success)
                {
                    run["Status"] = "completed";
                    run["Result"] = outcome.Result?.DeepClone();
                    run["Error"] = null;
                    break;
                }
                run["Status"] = "failed";
                run["Error"] = new JObject { ["Code"] = outcome.Error?.Code, ["Message"] = outcome.Error?.Message };
                if (attempt < attempts) await Task.Delay(delay);
            }
            run["EndedAt"] = DateTime.UtcNow;
        }
    }

    [Command("Scheduler.Run", Exposure.Internal)]
    public class SchedulerRun : IRawCommandHandler
    {
        private readonly SchedulerRuns _runs;

        public SchedulerRun(SchedulerRuns runs) => _runs = runs;

        public Task<JObject> Handle(string commandName, JObject command, SALContext context) => _runs.Run(command, context?.AuthId);
    }
}
