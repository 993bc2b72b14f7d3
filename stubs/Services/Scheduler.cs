// Stand-in for the platform's scheduler service (Scheduler.Run): runs a job now. A job is a SchedulerJob row
// (crud_job, enabled) found by name; its process starts on this host's engine with the run's Data as its
// InitObject and the run itself as InitObject.Scheduler. The run is a SchedulerRun row (crud_run), each attempt a
// SchedulerAttempt row (crud_attempt), written through the models' repositories as the run goes. Retry is the
// job's Retry with the command's over it (Attempts, DelaySeconds). With Wait the command answers when the last
// attempt ends, with its result or its error.
using CRUD.Core.Definitions;
using CRUD.Models.SchedulerAttempt;
using CRUD.Models.SchedulerJob;
using CRUD.Models.SchedulerRun;
using Hub.Host;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;

namespace Hub.Services
{
    /// <summary>The scheduler's runs, kept in its tables.</summary>
    public sealed class SchedulerRuns : IHostService
    {
        private readonly HubHost _host;

        public SchedulerRuns(HubHost host) => _host = host;

        private ICRUDDapperSimpleRepository<JObject, TEntity, long> Table<TEntity>(string model) =>
            _host.Models.Repositories.TryGetValue(model, out var repository) && repository is ICRUDDapperSimpleRepository<JObject, TEntity, long> table
                ? table
                : throw new SALCommandException("ModelNotLoaded", $"CRUD-модель '{model}' не загружена в рантайме");

        private ICRUDDapperSimpleRepository<JObject, SchedulerJobEntity, long> Jobs => Table<SchedulerJobEntity>("SchedulerJob");
        private ICRUDDapperSimpleRepository<JObject, SchedulerRunEntity, long> RunRows => Table<SchedulerRunEntity>("SchedulerRun");
        private ICRUDDapperSimpleRepository<JObject, SchedulerAttemptEntity, long> AttemptRows => Table<SchedulerAttemptEntity>("SchedulerAttempt");

        /// <summary>The enabled job of this name.</summary>
        private async Task<JObject> JobOf(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new SALCommandException("ValidationFailed", "Не задано задание планировщика");
            var filter = FilterNode.From(JObject.FromObject(new
            {
                Operator = "And",
                Conditions = new object[]
                {
                    new { Name = "Name", Type = "string", Compare = "Equal", Value = name },
                    new { Name = "Enabled", Type = "bool", Compare = "Equal", Value = true }
                }
            }));
            var job = await Jobs.QueryFilterSingleAsync(filter, true, false, null)
                      ?? throw new SALCommandException("JobNotFound", $"Задание планировщика '{name}' не найдено");
            var process = (string)job["Process"];
            return process != null && _host.Engine.Processes.ContainsKey(process) ? job
                : throw new SALCommandException("ProcessNotFound", $"Процесс '{process}' задания планировщика '{name}' не найден");
        }

        public async Task<JObject> Run(JObject command, long? authId)
        {
            var job = await JobOf(command.Text("Process", "Job"));
            var retry = job["Retry"] as JObject ?? new JObject();
            if (command.Pick("Retry") is JObject given) retry = new JObject(retry.Properties().Concat(given.Properties()).GroupBy(p => p.Name).Select(g => g.Last()));
            var attempts = Math.Max(1, (int?)retry.Pick("Attempts") ?? 1);
            var delay = TimeSpan.FromSeconds((double?)retry.Pick("DelaySeconds") ?? 0);
            var wait = (bool?)command.Pick("Wait") ?? false;
            var run = await RunRows.AddAsync(JObject.FromObject(new
            {
                Job_Id = (long)job["Id"], Scheduled_At = DateTime.UtcNow, Status = "pending", Attempts = 0
            }), null);
            var work = Attempts(job, (long)run["Id"], command.Pick("Data") as JObject ?? new JObject(), attempts, delay, authId);
            if (!wait) return new JObject { ["RunId"] = run["Id"], ["Status"] = run["Status"] };
            var ended = await work;
            if ((string)ended["Status"] == "failed")
                throw new SALCommandException((string)ended["Last_Error"]?["Code"] ?? "JobFailed", (string)ended["Last_Error"]?["Message"] ?? $"Задание '{job["Name"]}' не выполнено");
            return new JObject { ["RunId"] = ended["Id"], ["Status"] = ended["Status"], ["Attempts"] = ended["Attempts"], ["Result"] = ended["Result"]?.DeepClone() };
        }

        private async Task<JObject> Attempts(JObject job, long runId, JObject data, int attempts, TimeSpan delay, long? authId)
        {
            JObject run = null;
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                var startedAt = DateTime.UtcNow;
                var init = (JObject)data.DeepClone();
                init["Scheduler"] = new JObject { ["RunId"] = runId, ["JobId"] = job["Id"], ["Job"] = job["Name"], ["Attempt"] = attempt, ["StartedAt"] = startedAt };
                var process = _host.Engine.Start((string)job["Process"], init, authId);
                var row = new JObject { ["Attempts"] = attempt, ["Status"] = "running" };
                if (attempt == 1) row["Started_At"] = startedAt;
                await RunRows.UpdateAsync(runId, row, null, null);
                var attemptId = (long)(await AttemptRows.AddAsync(JObject.FromObject(new
                {
                    Run_Id = runId, Number = attempt, Process_Id = process.Id, Started_At = startedAt, Status = "running"
                }), null))["Id"];
                var outcome = await process.Completion;
                var error = outcome.Success ? null : new JObject { ["Code"] = outcome.Error?.Code, ["Message"] = outcome.Error?.Message };
                await AttemptRows.UpdateAsync(attemptId, new JObject
                {
                    ["Finished_At"] = DateTime.UtcNow, ["Status"] = outcome.Success ? "succeeded" : "failed", ["Error"] = error
                }, null, null);
                if (outcome.Success)
                    return await RunRows.UpdateAsync(runId, new JObject
                    {
                        ["Status"] = "succeeded", ["Finished_At"] = DateTime.UtcNow, ["Result"] = outcome.Result as JObject
                    }, null, null);
                var last = attempt == attempts;
                run = await RunRows.UpdateAsync(runId, new JObject
                {
                    ["Status"] = last ? "failed" : "retry-wait", ["Last_Error"] = error, ["Finished_At"] = last ? DateTime.UtcNow : null
                }, null, null);
                if (!last) await Task.Delay(delay);
            }
            return run;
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
