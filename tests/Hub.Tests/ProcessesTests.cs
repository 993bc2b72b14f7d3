using System.Collections.Concurrent;
using ELTATIX.Common.Definitions.Process;
using Hub.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The processes' commands, typed at the host's dispatch as a user sends them.</summary>
    [Collection("hub")]
    public class ProcessesTests
    {
        private readonly HubFixture _hub;

        public ProcessesTests(HubFixture hub)
        {
            _hub = hub;
            _hub.Run("Projects.DeleteAll").Wait();
        }

        [Fact]
        public async Task CrudModelsActionRunsTheActionOfTheModelItNames()
        {
            (await _hub.Run("Projects.Add {\"Name\":\"acted\"}")).Ok();

            var found = (await _hub.Run("System.CRUD.Models.Action {\"Model\":\"Project\",\"Action\":\"QueryFilter\",\"Data\":{\"Filter\":{\"Operator\":\"And\",\"Conditions\":[{\"Name\":\"Name\",\"Type\":\"string\",\"Compare\":\"Equal\",\"Value\":\"acted\"}]}}}")).Ok();

            Assert.Equal("acted", (string)found["ResultList"].Single()["Name"]);
        }

        [Fact]
        public async Task CrudModelsQueryPageSortsPagesAndSearchesTextColumns()
        {
            foreach (var name in new[] { "alpha", "beta", "gamma" })
                (await _hub.Run("Projects.Add", new { Name = name })).Ok();

            var page = (await _hub.Run("System.CRUD.Models.QueryPage {\"Model\":\"Project\",\"Limit\":1,\"Offset\":1,\"SortCol\":\"Name\",\"SortDir\":\"desc\"}")).Ok();
            Assert.Equal("beta", (string)page["ResultList"].Single()["Name"]);
            Assert.Equal(3, (int)page["TotalCount"]);

            var searched = (await _hub.Run("System.CRUD.Models.QueryPage {\"Model\":\"Project\",\"Search\":\"mm\"}")).Ok();
            Assert.Equal("gamma", (string)searched["ResultList"].Single()["Name"]);
        }

        [Fact]
        public async Task BenchFlowWritesItsRecordAndItsChildReadsItBack()
        {
            var flow = (await _hub.Run("System.Bench.Flow {\"Tag\":\"bench\",\"Seq\":7,\"Payload\":\"p\"}")).Ok();
            Assert.Equal(1, (int)flow["Touched"]);

            var record = (await _hub.Run("System.CRUD.Models.Action", new { Model = "BenchRecord", Action = "Get", Data = new { Id = (long)flow["Id"] } })).Ok();
            Assert.Equal(1, (int)record["Model"]["Touched"]);
            Assert.Equal("bench", (string)record["Model"]["Tag"]);
        }

        [Fact]
        public async Task BenchCleanupDeletesEveryRecord()
        {
            (await _hub.Run("System.Bench.Flow {\"Tag\":\"old\",\"Seq\":1,\"Payload\":\"p\"}")).Ok();

            (await _hub.RunToEnd("ELTATIX.Start {\"Process\":\"System.Bench.Cleanup\"}")).Ok();

            var left = (await _hub.Run("System.CRUD.Models.Action {\"Model\":\"BenchRecord\",\"Action\":\"QueryFilter\",\"Data\":{}}")).Ok();
            Assert.Equal(0, (int)left["TotalCount"]);
        }

        [Fact]
        public async Task ConflictProbeStartedByNameEndsWithItsVariant()
        {
            var end = (await _hub.RunToEnd("ELTATIX.Start {\"Process\":\"Test.Conflict.Probe\"}")).Ok();

            Assert.Equal("B", (string)end["Result"]["Variant"]);
        }
    }

    public static class ProcessEnds
    {
        /// <summary>Types a command that starts a process and answers at once with its id, then waits for the end the host prints.</summary>
        public static async Task<JObject> RunToEnd(this HubFixture hub, string line)
        {
            var ended = new ConcurrentDictionary<long, ProcessOutcome>();
            Action<ProcessRun, ProcessOutcome> onEnd = (run, outcome) => ended[run.Id] = outcome;
            hub.Host.Engine.Ended += onEnd;
            try
            {
                var started = await hub.Run(line);
                if (started["ProcessId"] == null) return started;
                var id = (long)started["ProcessId"];
                for (var i = 0; i < 1000 && !ended.ContainsKey(id); i++) await Task.Delay(10);
                var outcome = ended[id];
                return outcome.Success
                    ? new JObject { ["ProcessId"] = id, ["Result"] = outcome.Result }
                    : new JObject { ["ProcessId"] = id, ["Error"] = new JObject { ["Code"] = outcome.Error.Code, ["Message"] = outcome.Error.Message } };
            }
            finally
            {
                hub.Host.Engine.Ended -= onEnd;
            }
        }
    }
}
