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
            foreach (var clear in new[] { "Projects.DeleteAll", "AdapterRepositories.DeleteAll", "Servers.DeleteAll", "ServerProjects.DeleteAll", "Contours.DeleteAll",
                         "System.CRUD.Models.Action {\"Model\":\"AdapterImage\",\"Action\":\"DeleteAll\"}" })
                _hub.Run(clear).Wait();
        }

        private async Task<long> RepositoryAdd(string name) =>
            (long)(await _hub.RunToEnd("Hub.Adapters.Repositories.Add", new { Name = name, Repo = $"/srv/git/{name}.git" })).Ok()["Result"]["Repository"]["Id"];

        [Fact]
        public async Task AddedRepositoryIsListedAndItsNameTakenOnce()
        {
            await RepositoryAdd("web");
            var core = (await _hub.RunToEnd("Hub.Adapters.Repositories.Add {\"Name\":\"core\",\"Repo\":\"/srv/git/core.git\"}")).Ok();
            Assert.Equal("main", (string)core["Result"]["Repository"]["MainBranch"]);

            (await _hub.RunToEnd("Hub.Adapters.Repositories.Add {\"Name\":\"core\",\"Repo\":\"/elsewhere.git\"}")).IsError("NameAlreadyExists");

            var all = (await _hub.Run("Hub.Adapters.Repositories.GetAll {}")).Ok();
            Assert.Equal(new[] { "core", "web" }, all["Repositories"].Select(r => (string)r["Name"]));
        }

        [Fact]
        public async Task RepositoryUpdateWritesOnlyTheFieldsGiven()
        {
            var id = await RepositoryAdd("core");

            var updated = (await _hub.RunToEnd("Hub.Adapters.Repositories.Update", new { Id = id, Path = "src" })).Ok();
            Assert.Equal("src", (string)updated["Result"]["Repository"]["Path"]);
            Assert.Equal("/srv/git/core.git", (string)updated["Result"]["Repository"]["Repo"]);

            (await _hub.RunToEnd("Hub.Adapters.Repositories.Update {\"Id\":987654,\"Path\":\"x\"}")).IsError("RepositoryNotFound");
        }

        [Fact]
        public async Task AddedImageIsListedOnlyWhenItsRepositoriesAreRegistered()
        {
            await RepositoryAdd("core");

            (await _hub.RunToEnd("Hub.Adapters.Images.Add {\"Name\":\"api\",\"Project\":\"hub\",\"Repositories\":[\"core\",\"nope\"]}")).IsError("RepositoryNotFound");
            var added = (await _hub.RunToEnd("Hub.Adapters.Images.Add {\"Name\":\"api\",\"Project\":\"hub\",\"Repositories\":[\"core\"]}")).Ok();
            Assert.Equal("docker", (string)added["Result"]["Image"]["Kind"]);

            var all = (await _hub.Run("Hub.Adapters.Images.GetAll {}")).Ok();
            Assert.Equal("api", (string)all["Images"].Single()["Name"]);
        }

        [Fact]
        public async Task ImageUpdateRechecksTheRepositoriesGiven()
        {
            await RepositoryAdd("core");
            await RepositoryAdd("web");
            var id = (long)(await _hub.RunToEnd("Hub.Adapters.Images.Add {\"Name\":\"api\",\"Project\":\"hub\",\"Repositories\":[\"core\"]}")).Ok()["Result"]["Image"]["Id"];

            (await _hub.RunToEnd("Hub.Adapters.Images.Update", new { Id = id, Repositories = new string[0] })).IsError("RepositoriesRequired");
            var updated = (await _hub.RunToEnd("Hub.Adapters.Images.Update", new { Id = id, Repositories = new[] { "web" } })).Ok();

            Assert.Equal(new[] { "web" }, updated["Result"]["Image"]["Repositories"].Select(r => (string)r));
        }

        [Fact]
        public async Task ProjectDeployedOnAServerIsCountedInTheServersList()
        {
            var project = (long)(await _hub.Run("Projects.Add {\"Name\":\"hub\"}")).Ok()["Result"]["Id"];
            var server = (long)(await _hub.Run("Servers.Add {\"Name\":\"node1\",\"Address\":\"10.0.0.1\"}")).Ok().Properties().First().Value["Id"];

            (await _hub.Run("Hub.Servers.Projects.Add", new { ServerId = server, ProjectId = project })).Ok();
            (await _hub.Run("Hub.Servers.Projects.Add", new { ServerId = server, ProjectId = project })).IsError("LinkAlreadyExists");

            var servers = (await _hub.Run("Hub.Servers.GetAll {}")).Ok();
            Assert.Equal(1, (int)servers["Servers"].Single()["Projects"]);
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
        public static Task<JObject> RunToEnd(this HubFixture hub, string command, object body) =>
            hub.RunToEnd(command + " " + JObject.FromObject(body).ToString(Newtonsoft.Json.Formatting.None));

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
