/*
 * Exercises the hub's process-backed commands for repositories, images, projects, layers, servers,
 * installs, tasks, CRUD actions and the bench and probe processes. Some commands answer at once
 * through HubFixture.Run. Others answer only with a ProcessId; for those, ProcessEnds.RunToEnd
 * waits for the engine's Ended event and reshapes the outcome as Result or Error. xUnit builds a
 * new test-class instance for each test, so the constructor clears the tables involved before
 * every test. That keeps name-uniqueness checks and single-row reads from seeing rows left by
 * other tests.
 */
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
        /// <summary>
        /// Shared across the collection; the constructor, not the fixture, gives each test empty
        /// tables.
        /// </summary>
        private readonly HubFixture _hub;

        /// <summary>
        /// Runs once per test because xUnit creates a fresh instance each time.
        /// </summary>
        public ProcessesTests(HubFixture hub)
        {
            _hub = hub;
            // Each clear is waited on synchronously, since a constructor cannot await.
            // AdapterImage rows are cleared through the generic System.CRUD.Models.Action command
            // with DeleteAll.
            foreach (var clear in new[] { "Projects.DeleteAll", "Layers.DeleteAll", "ProjectLayers.DeleteAll", "ProjectRepositories.DeleteAll", "AdapterRepositories.DeleteAll", "Servers.DeleteAll", "ServerProjects.DeleteAll", "Contours.DeleteAll",
                         "System.CRUD.Models.Action {\"Model\":\"AdapterImage\",\"Action\":\"DeleteAll\"}" })
                _hub.Run(clear).Wait();
        }

        /// <summary>
        /// Registers a repository through its process and returns the new Id from the process
        /// result. Repo is derived from the name, for example "core" gives "/srv/git/core.git".
        /// </summary>
        private async Task<long> RepositoryAdd(string name) =>
            (long)(await _hub.RunToEnd("Hub.Adapters.Repositories.Add", new { Name = name, Repo = $"/srv/git/{name}.git" })).Ok()["Result"]["Repository"]["Id"];

        [Fact]
        public async Task AddedRepositoryIsListedAndItsNameTakenOnce()
        {
            await RepositoryAdd("web");
            // No MainBranch is sent, so "main" in the answer is the default the process fills in.
            var core = (await _hub.RunToEnd("Hub.Adapters.Repositories.Add {\"Name\":\"core\",\"Repo\":\"/srv/git/core.git\"}")).Ok();
            Assert.Equal("main", (string)core["Result"]["Repository"]["MainBranch"]);

            (await _hub.RunToEnd("Hub.Adapters.Repositories.Add {\"Name\":\"core\",\"Repo\":\"/elsewhere.git\"}")).IsError("NameAlreadyExists");

            // Listed by name: "core" comes before "web" although "web" was added first.
            var all = (await _hub.Run("Hub.Adapters.Repositories.GetAll {}")).Ok();
            Assert.Equal(new[] { "core", "web" }, all["Repositories"].Select(r => (string)r["Name"]));
        }

        [Fact]
        public async Task RepositoryUpdateWritesOnlyTheFieldsGiven()
        {
            var id = await RepositoryAdd("core");

            // Only Path is sent, so Repo keeps the value given at Add. A missing Id fails with
            // RepositoryNotFound rather than creating a row.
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
            // The earlier Add naming the unknown "nope" failed and wrote nothing, so GetAll below
            // holds only this image. Kind defaults to "docker".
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
            // An empty Repositories list is refused with RepositoriesRequired. A non-empty list
            // replaces the old one outright, so "core" is dropped.
            var id = (long)(await _hub.RunToEnd("Hub.Adapters.Images.Add {\"Name\":\"api\",\"Project\":\"hub\",\"Repositories\":[\"core\"]}")).Ok()["Result"]["Image"]["Id"];

            (await _hub.RunToEnd("Hub.Adapters.Images.Update", new { Id = id, Repositories = new string[0] })).IsError("RepositoriesRequired");
            var updated = (await _hub.RunToEnd("Hub.Adapters.Images.Update", new { Id = id, Repositories = new[] { "web" } })).Ok();

            Assert.Equal(new[] { "web" }, updated["Result"]["Image"]["Repositories"].Select(r => (string)r));
        }

        [Fact]
        public async Task ProjectDeployedOnAServerIsCountedInTheServersList()
        {
            // Projects.Add answers under Result, but the Servers.Add answer is read through its
            // first property, so the wrapper's name is not relied on.
            var project = (long)(await _hub.Run("Projects.Add {\"Name\":\"hub\"}")).Ok()["Result"]["Id"];
            var server = (long)(await _hub.Run("Servers.Add {\"Name\":\"node1\",\"Address\":\"10.0.0.1\"}")).Ok().Properties().First().Value["Id"];

            (await _hub.Run("Hub.Servers.Projects.Add", new { ServerId = server, ProjectId = project })).Ok();
            (await _hub.Run("Hub.Servers.Projects.Add", new { ServerId = server, ProjectId = project })).IsError("LinkAlreadyExists");

            var servers = (await _hub.Run("Hub.Servers.GetAll {}")).Ok();
            // Projects counts links, and the refused duplicate link left just one.
            Assert.Equal(1, (int)servers["Servers"].Single()["Projects"]);
        }

        /// <summary>
        /// Hub.Projects.Add answers directly with ProjectId, without starting a process.
        /// </summary>
        private async Task<long> ProjectAdd(string name) => (long)(await _hub.Run("Hub.Projects.Add", new { Name = name })).Ok()["ProjectId"];

        private async Task<long> LayerAdd(string name, string type) =>
            (long)(await _hub.Run("Hub.Layers.Add", new { Name = name, Type = type, Repo = $"/srv/git/{name}.git" })).Ok()["LayerId"];

        /// <summary>
        /// Adds an issue through the plain CRUD command; status defaults to "open", and the Id is
        /// read from the answer's first property.
        /// </summary>
        private async Task<long> IssueAdd(long project, string title, string status = "open") =>
            (long)(await _hub.Run("Issues.Add", new { ProjectId = project, Title = title, Kind = "feature", Status = status })).Ok().Properties().First().Value["Id"];

        /// <summary>
        /// Rows of a task's history, in the order the history process returns them.
        /// </summary>
        private async Task<JToken[]> History(long issue) =>
            (await _hub.RunToEnd("Hub.Tasks.History.Get", new { IssueId = issue })).Ok()["Result"]["Rows"].ToArray();

        [Fact]
        public async Task AddedProjectIsListedAndItsNameTakenOnce()
        {
            // The duplicate name is refused even though its Description differs. A new project
            // lists no layers.
            await ProjectAdd("hub");
            (await _hub.Run("Hub.Projects.Add {\"Name\":\"hub\",\"Description\":\"again\"}")).IsError("NameAlreadyExists");

            var listed = (await _hub.Run("Hub.Projects.GetAll {}")).Ok()["Projects"].Single();
            Assert.Equal("hub", (string)listed["Name"]);
            Assert.Empty(listed["Layers"]);
        }

        [Fact]
        public async Task AddedLayerIsListedWithTheProjectsUsingIt()
        {
            var project = await ProjectAdd("hub");
            var layer = await LayerAdd("base", "multiple");
            (await _hub.Run("Hub.Layers.Add {\"Name\":\"base\",\"Type\":\"multiple\",\"Repo\":\"/other.git\"}")).IsError("NameAlreadyExists");

            // Linking a layer to a project returns a positive link id. The layer then names the
            // project in UsedBy.
            var link = (await _hub.Run("Hub.Projects.Layers.Add", new { ProjectId = project, LayerId = layer })).Ok();
            Assert.True((long)link["ProjectLayerId"] > 0);

            var layers = (await _hub.Run("Hub.Layers.GetAll {}")).Ok();
            Assert.Equal(new[] { "hub" }, layers["Layers"].Single()["UsedBy"].Select(p => (string)p));
        }

        [Fact]
        public async Task UniqueLayerBelongsToOneProjectAndAProjectHasOneUniqueLayer()
        {
            // Two projects and two layers of type "unique". A unique layer can be linked to only
            // one project, a project can hold only one unique layer, and a repeated link fails
            // with LinkAlreadyExists.
            var hub = await ProjectAdd("hub");
            var shop = await ProjectAdd("shop");
            var core = await LayerAdd("core", "unique");
            var other = await LayerAdd("other", "unique");
            (await _hub.Run("Hub.Projects.Layers.Add", new { ProjectId = hub, LayerId = core })).Ok();

            (await _hub.Run("Hub.Projects.Layers.Add", new { ProjectId = shop, LayerId = core })).IsError("UniqueLayerAttached");
            (await _hub.Run("Hub.Projects.Layers.Add", new { ProjectId = hub, LayerId = other })).IsError("SecondUniqueLayer");
            (await _hub.Run("Hub.Projects.Layers.Add", new { ProjectId = hub, LayerId = core })).IsError("LinkAlreadyExists");
        }

        [Fact]
        public async Task ProjectsListShowTheirLayersRepositoriesAndServers()
        {
            // One project linked to a layer, a repository and a server, so the project list shows
            // one name in each of the three lists.
            var project = await ProjectAdd("hub");
            (await _hub.Run("Hub.Projects.Layers.Add", new { ProjectId = project, LayerId = await LayerAdd("base", "multiple") })).Ok();
            var repository = await RepositoryAdd("core");
            var server = (long)(await _hub.Run("Servers.Add {\"Name\":\"node1\",\"Address\":\"10.0.0.1\"}")).Ok().Properties().First().Value["Id"];
            (await _hub.Run("Hub.Servers.Projects.Add", new { ServerId = server, ProjectId = project })).Ok();

            (await _hub.RunToEnd("Hub.Projects.Repositories.Add", new { ProjectId = project, RepositoryId = repository })).Ok();
            (await _hub.RunToEnd("Hub.Projects.Repositories.Add", new { ProjectId = project, RepositoryId = repository })).IsError("LinkAlreadyExists");

            var listed = (await _hub.Run("Hub.Projects.GetAll {}")).Ok()["Projects"].Single();
            Assert.Equal(new[] { "base" }, listed["Layers"].Select(l => (string)l));
            Assert.Equal(new[] { "core" }, listed["Repositories"].Select(r => (string)r));
            Assert.Equal(new[] { "node1" }, listed["Servers"].Select(n => (string)n));
        }

        [Fact]
        public async Task RepositoryRemovedFromAProjectLeavesTheRegistry()
        {
            var project = await ProjectAdd("hub");
            var repository = await RepositoryAdd("core");
            (await _hub.RunToEnd("Hub.Projects.Repositories.Add", new { ProjectId = project, RepositoryId = repository })).Ok();

            (await _hub.RunToEnd("Hub.Projects.Repositories.Remove", new { ProjectId = project, RepositoryId = repository })).Ok();
            (await _hub.RunToEnd("Hub.Projects.Repositories.Remove", new { ProjectId = project, RepositoryId = repository })).IsError("LinkNotFound");

            // Unlinking the repository empties the project's list but leaves the repository itself
            // registered.
            Assert.Empty((await _hub.Run("Hub.Projects.GetAll {}")).Ok()["Projects"].Single()["Repositories"]);
            Assert.Equal("core", (string)(await _hub.Run("Hub.Adapters.Repositories.GetAll {}")).Ok()["Repositories"].Single()["Name"]);
        }

        [Fact]
        public async Task InstallAbortMarksTheInstallAndItsOperationAborted()
        {
            // The install refers to a running server operation, so aborting it can update both
            // rows.
            var operation = (long)(await _hub.Run("ServerOperations.Add {\"ServerId\":1,\"Type\":\"release.install\",\"Status\":\"running\"}")).Ok()["Model"]["Id"];
            var install = (long)(await _hub.Run("ReleaseInstalls.Add", new { ReleaseId = 1, ContourId = 1, Status = "installing", OperationId = operation })).Ok()["Model"]["Id"];

            (await _hub.RunToEnd("Hub.Releases.Install.Abort", new { InstallId = install, Comment = "stuck" })).Ok();
            (await _hub.RunToEnd("Hub.Releases.Install.Abort", new { InstallId = install })).IsError("InstallNotInstalling");

            // Both the install and its operation end as "aborted". A second abort fails with
            // InstallNotInstalling, since the status is no longer installing. The operation's
            // Summary text ends with the Comment given, here "stuck".
            Assert.Equal("aborted", (string)(await _hub.Run("ReleaseInstalls.Get", new { Id = install })).Ok()["Model"]["Status"]);
            var logged = (await _hub.Run("ServerOperations.Get", new { Id = operation })).Ok()["Model"];
            Assert.Equal("aborted", (string)logged["Status"]);
            Assert.Equal("установка прервана (system): stuck", (string)logged["Summary"]);
        }

        [Fact]
        public async Task CommentIsWrittenToTheTaskHistory()
        {
            var issue = await IssueAdd(await ProjectAdd("hub"), "first");

            (await _hub.RunToEnd("Hub.Tasks.Comments.Add", new { IssueId = issue, Text = "  looks good  " })).Ok();
            (await _hub.RunToEnd("Hub.Tasks.Comments.Add", new { IssueId = issue, Text = " " })).IsError("EmptyComment");

            // The comment is stored trimmed, and the whitespace-only one was refused with
            // EmptyComment, so exactly one history row exists.
            var row = (await History(issue)).Single();
            Assert.Equal("comment", (string)row["Kind"]);
            Assert.Equal("looks good", (string)row["Comment"]);
        }

        [Fact]
        public async Task LinkedTasksRecordBothSidesAndRefuseACycle()
        {
            var project = await ProjectAdd("hub");
            // Three tasks of one project; the tuple's awaits run left to right, so a, b and c are
            // created in that order.
            var (a, b, c) = (await IssueAdd(project, "a"), await IssueAdd(project, "b"), await IssueAdd(project, "c"));
            // a depends on b and b depends on c, so a link from c back to a would close a loop. It
            // is refused as LinkCycle even though its kind differs.
            var link = (long)(await _hub.RunToEnd("Hub.Tasks.Links.Add", new { FromId = a, ToId = b, Kind = "depends_on" })).Ok()["Result"]["Link"]["Id"];
            (await _hub.RunToEnd("Hub.Tasks.Links.Add", new { FromId = b, ToId = c, Kind = "depends_on" })).Ok();

            (await _hub.RunToEnd("Hub.Tasks.Links.Add", new { FromId = c, ToId = a, Kind = "part_of" })).IsError("LinkCycle");
            // Linking a to b also writes a history row on b, which records the reverse side as
            // "blocks #<a>".
            Assert.Equal("blocks #" + a, (string)(await History(b)).Last()["NewValue"]);

            (await _hub.RunToEnd("Hub.Tasks.Links.Remove", new { Id = link })).Ok();
            (await _hub.RunToEnd("Hub.Tasks.Links.Remove", new { Id = link })).IsError("LinkNotFound");
            // Removing the link is recorded in a's history with the old link in OldValue; a second
            // remove fails with LinkNotFound.
            Assert.Equal("depends_on #" + b, (string)(await History(a)).First()["OldValue"]);
        }

        [Fact]
        public async Task TaskOwningItsContourIsClosedAndTheContourKeptWhileAnotherTaskWorksOnIt()
        {
            var project = await ProjectAdd("hub");
            // Adds a task on shared contour 9100; only the task with owned true owns the contour.
            async Task<long> OnContour(string title, string status, bool owned) =>
                (long)(await _hub.Run("Issues.Add", new { ProjectId = project, Title = title, Kind = "feature", Status = status, ContourId = 9100, ContourOwned = owned })).Ok().Properties().First().Value["Id"];
            var owner = await OnContour("owner", "in_progress", true);
            var other = await OnContour("other", "code_review", false);
            await OnContour("gone", "closed", false);

            var closed = (await _hub.RunToEnd("Hub.Tasks.Close", new { Id = owner })).Ok()["Result"];

            // The owner closes, but the contour is kept because "other" (code_review) still works
            // on it; "gone" is closed and does not count. The history comment names task #other
            // and its status. A second close fails with TaskNotClosable.
            Assert.Equal(("closed", false), ((string)closed["Status"], (bool)closed["ContourRemoved"]));
            Assert.Equal($"контур оставлен: на нём работают #{other} (code_review)", (string)(await History(owner)).Single()["Comment"]);
            (await _hub.RunToEnd("Hub.Tasks.Close", new { Id = owner })).IsError("TaskNotClosable");
        }

        [Fact]
        public async Task TaskUpdateWritesTheChangedFieldsAndTheirHistory()
        {
            var issue = await IssueAdd(await ProjectAdd("hub"), "first");
            // The current RowVersion is read so it can be sent as ExpectedVersion with the update.
            var version = (long)(await _hub.Run("Issues.Get", new { Id = issue, WithVersion = true })).Ok().Properties().First().Value["RowVersion"];

            // Title is sent unchanged, so only Kind changes: Changed is true and history gets one
            // row, Kind from "feature" to "bug".
            var updated = (await _hub.RunToEnd("Hub.Tasks.Update", new { Id = issue, ExpectedVersion = version, Title = "first", Kind = "bug" })).Ok()["Result"];

            Assert.Equal("bug", (string)updated["Issue"]["Kind"]);
            Assert.True((bool)updated["Changed"]);
            var row = (await History(issue)).Single();
            Assert.Equal(("Kind", "feature", "bug"), ((string)row["Field"], (string)row["OldValue"], (string)row["NewValue"]));
        }

        [Fact]
        public async Task CrudModelsActionRunsTheActionOfTheModelItNames()
        {
            (await _hub.Run("Projects.Add {\"Name\":\"acted\"}")).Ok();

            // The Model name "Project" picks that model's service, which runs QueryFilter with the
            // given Data. The matches come back in ResultList.
            var found = (await _hub.Run("System.CRUD.Models.Action {\"Model\":\"Project\",\"Action\":\"QueryFilter\",\"Data\":{\"Filter\":{\"Operator\":\"And\",\"Conditions\":[{\"Name\":\"Name\",\"Type\":\"string\",\"Compare\":\"Equal\",\"Value\":\"acted\"}]}}}")).Ok();

            Assert.Equal("acted", (string)found["ResultList"].Single()["Name"]);
        }

        [Fact]
        public async Task CrudModelsQueryPageSortsPagesAndSearchesTextColumns()
        {
            foreach (var name in new[] { "alpha", "beta", "gamma" })
                (await _hub.Run("Projects.Add", new { Name = name })).Ok();

            // Sorted by Name descending gives gamma, beta, alpha, so Offset 1 with Limit 1 returns
            // "beta". TotalCount still counts all three rows.
            var page = (await _hub.Run("System.CRUD.Models.QueryPage {\"Model\":\"Project\",\"Limit\":1,\"Offset\":1,\"SortCol\":\"Name\",\"SortDir\":\"desc\"}")).Ok();
            Assert.Equal("beta", (string)page["ResultList"].Single()["Name"]);
            Assert.Equal(3, (int)page["TotalCount"]);

            // Search matches text columns by substring, and "mm" appears only in "gamma".
            var searched = (await _hub.Run("System.CRUD.Models.QueryPage {\"Model\":\"Project\",\"Search\":\"mm\"}")).Ok();
            Assert.Equal("gamma", (string)searched["ResultList"].Single()["Name"]);
        }

        [Fact]
        public async Task BenchFlowWritesItsRecordAndItsChildReadsItBack()
        {
            // The flow answers with its record's Id and the Touched count of 1.
            var flow = (await _hub.Run("System.Bench.Flow {\"Tag\":\"bench\",\"Seq\":7,\"Payload\":\"p\"}")).Ok();
            Assert.Equal(1, (int)flow["Touched"]);

            // Reading the record back through the generic action shows the same Touched value and
            // the Tag sent.
            var record = (await _hub.Run("System.CRUD.Models.Action", new { Model = "BenchRecord", Action = "Get", Data = new { Id = (long)flow["Id"] } })).Ok();
            Assert.Equal(1, (int)record["Model"]["Touched"]);
            Assert.Equal("bench", (string)record["Model"]["Tag"]);
        }

        [Fact]
        public async Task BenchCleanupDeletesEveryRecord()
        {
            (await _hub.Run("System.Bench.Flow {\"Tag\":\"old\",\"Seq\":1,\"Payload\":\"p\"}")).Ok();

            (await _hub.RunToEnd("ELTATIX.Start {\"Process\":\"System.Bench.Cleanup\"}")).Ok();

            // An empty Data with QueryFilter applies no condition, so a TotalCount of 0 means the
            // cleanup removed every record.
            var left = (await _hub.Run("System.CRUD.Models.Action {\"Model\":\"BenchRecord\",\"Action\":\"QueryFilter\",\"Data\":{}}")).Ok();
            Assert.Equal(0, (int)left["TotalCount"]);
        }

        [Fact]
        public async Task ConflictProbeStartedByNameEndsWithItsVariant()
        {
            // Started by name through ELTATIX.Start, the probe is expected to end with variant
            // "B".
            var end = (await _hub.RunToEnd("ELTATIX.Start {\"Process\":\"Test.Conflict.Probe\"}")).Ok();

            Assert.Equal("B", (string)end["Result"]["Variant"]);
        }
    }

    /// <summary>
    /// Extension methods that turn a process-starting command into its final outcome.
    /// </summary>
    public static class ProcessEnds
    {
        /// <summary>
        /// Serialises the body compactly and appends it after a space, the same form as a typed
        /// command line.
        /// </summary>
        public static Task<JObject> RunToEnd(this HubFixture hub, string command, object body) =>
            hub.RunToEnd(command + " " + JObject.FromObject(body).ToString(Newtonsoft.Json.Formatting.None));

        /// <summary>Types a command that starts a process and answers at once with its id, then waits for the end the host prints.</summary>
        public static async Task<JObject> RunToEnd(this HubFixture hub, string line)
        {
            // Ended is written from the engine's side while this method polls, hence a concurrent
            // dictionary keyed by run id.
            var ended = new ConcurrentDictionary<long, ProcessOutcome>();
            // Records every run that ends while subscribed, not just this one, because the id is
            // known only after the command answers.
            Action<ProcessRun, ProcessOutcome> onEnd = (run, outcome) => ended[run.Id] = outcome;
            // Subscribing before the command is sent means a run that ends before its id comes
            // back is still caught.
            hub.Host.Engine.Ended += onEnd;
            try
            {
                var started = await hub.Run(line);
                // An answer without ProcessId is either a direct result or an error, and is
                // returned unchanged.
                if (started["ProcessId"] == null) return started;
                var id = (long)started["ProcessId"];
                // Polls every 10 ms, at most 1000 times, which is about ten seconds.
                for (var i = 0; i < 1000 && !ended.ContainsKey(id); i++) await Task.Delay(10);
                // If the run never ended within the wait, the indexer throws KeyNotFoundException
                // and the test fails.
                var outcome = ended[id];
                // Success gives {ProcessId, Result}; failure gives {ProcessId, Error{Code,
                // Message}}, the shape that IsError checks.
                return outcome.Success
                    ? new JObject { ["ProcessId"] = id, ["Result"] = outcome.Result }
                    : new JObject { ["ProcessId"] = id, ["Error"] = new JObject { ["Code"] = outcome.Error.Code, ["Message"] = outcome.Error.Message } };
            }
            finally
            {
                // Unsubscribes even when the command or the wait throws, so the handler does not
                // outlive the call.
                hub.Host.Engine.Ended -= onEnd;
            }
        }
    }
}
