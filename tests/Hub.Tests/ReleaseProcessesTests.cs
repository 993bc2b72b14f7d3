/*
 * Drives release install, rollback, state change and diff through the hub's dispatch against a
 * real git setup. Each test instance builds a fresh bare repository in a temp directory. In that
 * repository, master and dev sit on one commit and rel/1.1 sits one commit past them, and Dispose
 * removes it all afterwards. Release and Contour seed the records a test needs under random names,
 * because the hub fixture is shared across the collection and is not wiped here. Contour work runs
 * on a LocalAgents agent per server, so the tests read the contour's .env and the operation logs
 * straight from that agent's home folder.
 */
using System.Diagnostics;
using Hub.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>
    /// Installing, rolling back, diffing and moving releases, typed at the host's dispatch: git work against a bare
    /// repository the test makes, the contour work on the server's own agent, in the deploy folder's stand-in there.
    /// </summary>
    [Collection("hub")]
    public class ReleaseProcessesTests : IDisposable
    {
        private readonly HubFixture _hub;
        /// <summary>
        /// Each test instance gets its own temp folder, which holds both the bare repository and
        /// its working clone.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("hub-rel-").FullName;
        private readonly string _repo;
        private readonly string _work;

        public ReleaseProcessesTests(HubFixture hub)
        {
            _hub = hub;
            // master and dev: a.txt; rel/1.1 from dev changes a.txt
            _repo = Path.Combine(_dir, "layer.git");
            // The bare repository starts with master as its initial branch. Later pushes name
            // their target refs explicitly, so the branch the clone happens to check out does not
            // matter.
            Git(_dir, "init", "--quiet", "--bare", "--initial-branch=master", _repo);
            _work = Path.Combine(_dir, "work");
            Git(_dir, "clone", "--quiet", _repo, _work);
            Commit("a.txt", "one\n", "1.0");
            // Pushing the single commit to both refs puts master and dev on the same commit.
            // rel/1.1 is cut from that commit, so master is an ancestor of the release branch.
            Git(_work, "push", "--quiet", "origin", "HEAD:refs/heads/master", "HEAD:refs/heads/dev");
            Git(_work, "checkout", "--quiet", "-b", "rel/1.1");
            Commit("a.txt", "one\ntwo\n", "1.1");
            Git(_work, "push", "--quiet", "origin", "HEAD:refs/heads/rel/1.1");
        }

        /// <summary>
        /// Recursively deletes the repository and the clone after each test.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        private static string Git(string dir, params string[] args) => AgentProcessesTests.Git(dir, args);

        private void Commit(string file, string text, string message)
        {
            File.WriteAllText(Path.Combine(_work, file), text);
            Git(_work, "add", file);
            Git(_work, "commit", "--quiet", "-m", message);
        }

        /// <summary>
        /// Reads from the bare repository through --git-dir, so it sees only what was pushed, not
        /// local clone state. It also resolves tag expressions such as "1.1^{commit}".
        /// </summary>
        private string Sha(string branch) => Git(_dir, "--git-dir", _repo, "rev-parse", branch);

        private static JObject Record(JObject answer) => AgentProcessesTests.Record(answer);

        /// <summary>
        /// The Id is read from the record returned for the added model.
        /// </summary>
        private async Task<long> Add(string command, object model) => (long)Record(await _hub.Run(command, model))["Id"];

        private async Task<JObject> Get(string command, long id) => Record(await _hub.Run(command, new { Id = id }));

        /// <summary>A project with its layer on the test's repository, and its release 1.1 as the build records it.</summary>
        private async Task<(long Project, string Layer, long Release)> Release(string status)
        {
            // Eight hex characters of a new Guid keep project and layer names from clashing with
            // other tests that use the shared hub.
            var name = "p" + Guid.NewGuid().ToString("N")[..8];
            var project = await Add("Projects.Add", new { Name = name });
            var layer = await Add("Layers.Add", new { Name = name + "-layer", Type = "unique", Kind = "all", Repo = _repo });
            (await _hub.Run("ProjectLayers.Add", new { ProjectId = project, LayerId = layer })).Ok();
            // The release records its layer at the rel/1.1 head and a change to a.txt from master
            // to rel/1.1. The GetDiff tests read their Before text "one\n" and After text
            // "one\ntwo\n" from these bounds.
            var release = await Add("Releases.Add", new
            {
                ProjectId = project, Version = "1.1", Branch = "rel/1.1", Status = status,
                Layers = new[] { new { Name = name + "-layer", Repo = _repo, Commit = Sha("rel/1.1") } },
                ArtifactChanges = new[] { new { Layer = name + "-layer", FromCommit = Sha("master"), ToCommit = Sha("rel/1.1"), Files = new[] { new { Layer = name + "-layer", Path = "a.txt", Change = "modified" } } } }
            });
            // The layer name is returned because GetDiff selects a change by layer name.
            return (project, name + "-layer", release);
        }

        /// <summary>A running sealed contour of the project on a server of its own (so on an agent of its own); born, its
        /// folder is on the server with the version it runs.</summary>
        private async Task<(long Contour, string Server)> Contour(long project, string appVersion, bool born = true)
        {
            // Giving each contour its own randomly named server also gives it its own agent home,
            // so .env files and logs never mix between tests.
            var server = "s" + Guid.NewGuid().ToString("N")[..8];
            var serverId = await Add("Servers.Add", new { Name = server, Address = "127.0.0.1" });
            var contour = await Add("Contours.Add", new { ProjectId = project, ServerId = serverId, Name = "prod", Domain = server + ".test", Mode = "sealed", AppVersion = appVersion, Status = "running" });
            // When born is true, the contour's folder is created on the server. Tests that pass
            // false get a contour with no folder, which either makes a server script fail or is
            // never reached.
            if (born) (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Create", new { ContourId = contour, Modules = new[] { "hub" } })).Ok();
            return (contour, server);
        }

        /// <summary>
        /// The engine's agents are cast to LocalAgents, whose Home and Local map a server's paths
        /// onto local directories the test can read.
        /// </summary>
        private LocalAgents Agents => (LocalAgents)_hub.Host.Engine.Agents;

        /// <summary>The log an operation names, as its server's agent keeps it.</summary>
        private string OperationLog(string server, JObject operation) => File.ReadAllText(Agents.Local(server, (string)operation["LogFile"]));

        /// <summary>The version lines of the contour's .env, on its server.</summary>
        private async Task<string[]> Versions(long project, string server) => File.ReadAllLines(Path.Combine(Agents.Home(server), "opt/contours",
            (string)(await Get("Projects.Get", project))["Name"] + "-prod/.env")).Where(l => l.Contains("VERSION=")).ToArray();

        /// <summary>
        /// Traces the contour going from 1.0 to 1.1 and back to 1.0. The install leaves a
        /// phase1_done record that keeps PrevAppVersion 1.0 and a ready pre_install snapshot.
        /// Installing again is refused because the contour already runs 1.1.
        /// </summary>
        [Fact]
        public async Task InstallSwitchesTheContourToTheReleaseAfterItsSnapshotAndRollbackTakesItBack()
        {
            var (project, _, release) = await Release("testing");
            var (contour, server) = await Contour(project, "1.0");
            Assert.Equal(new[] { "CORE_VERSION=1.0" }, await Versions(project, server));

            var installed = (await _hub.RunToEnd("Hub.Releases.Install", new { ReleaseId = release, ContourId = contour })).Ok()["Result"];

            var install = await Get("ReleaseInstalls.Get", (long)installed["InstallId"]);
            Assert.Equal(("phase1_done", "1.0"), ((string)install["Status"], (string)install["PrevAppVersion"]));
            // This filter is a single condition, not a group. The contour is new, so its first
            // snapshot is the one the install took.
            var snapshot = Record(await _hub.Run("Snapshots.QueryFilterFirst", new { Filter = new { Name = "ContourId", Type = "long", Compare = "Equal", Value = contour } }));
            // Comparing tuples checks the snapshot's kind and status in one assert, and also
            // checks that the install names that same snapshot.
            Assert.Equal(("pre_install", "ready", (string)snapshot["Name"]), ((string)snapshot["Kind"], (string)snapshot["Status"], (string)install["SnapshotName"]));
            var operation = await Get("ServerOperations.Get", (long)install["OperationId"]);
            Assert.Equal(("Release.Install", "succeeded"), ((string)operation["Type"], (string)operation["Status"]));
            var log = OperationLog(server, operation);
            // The log shows the install script was run with bash from the agent's own scripts
            // folder, given the contour name and the target version.
            Assert.Contains($"InstallRun: bash {Agents.Home(server)}/scripts/", log);
            Assert.Contains(" prod 1.1\n", log);
            Assert.Equal("1.1", (string)(await Get("Contours.Get", contour))["AppVersion"]);
            Assert.Equal(new[] { "CORE_VERSION=1.1" }, await Versions(project, server));
            (await _hub.RunToEnd("Hub.Releases.Install", new { ReleaseId = release, ContourId = contour })).IsError("AlreadyInstalled");

            // Rollback takes the install id and returns the version it went back to, along with
            // its own operation.
            var rolled = (await _hub.RunToEnd("Hub.Releases.Rollback", new { InstallId = (long)installed["InstallId"] })).Ok()["Result"];

            Assert.Equal("1.0", (string)rolled["RolledBackTo"]);
            Assert.Equal("rolled_back", (string)(await Get("ReleaseInstalls.Get", (long)installed["InstallId"]))["Status"]);
            Assert.Equal("succeeded", (string)(await Get("ServerOperations.Get", (long)rolled["OperationId"]))["Status"]);
            Assert.Equal("1.0", (string)(await Get("Contours.Get", contour))["AppVersion"]);
            Assert.Equal(new[] { "CORE_VERSION=1.0" }, await Versions(project, server));
        }

        /// <summary>
        /// Each refusal is triggered differently: 987654321 names no release, the busy contour
        /// already has an install in the installing state, and the other contour already runs the
        /// release's version 1.1.
        /// </summary>
        [Fact]
        public async Task InstallRefusesAMissingReleaseAnInstallAlreadyRunningAndAVersionAlreadyThere()
        {
            var (project, _, release) = await Release("approved");
            var (contour, _) = await Contour(project, "1.1");
            // The busy contour is not born. The expected refusal comes from its install record, so
            // no folder is needed.
            var (busy, _) = await Contour(project, "1.0", false);
            await Add("ReleaseInstalls.Add", new { ReleaseId = release, ContourId = busy, PrevAppVersion = "1.0", Status = "installing" });

            (await _hub.RunToEnd("Hub.Releases.Install", new { ReleaseId = 987654321, ContourId = contour })).IsError("ReleaseNotFound");
            (await _hub.RunToEnd("Hub.Releases.Install", new { ReleaseId = release, ContourId = busy })).IsError("InstallInFlight");
            (await _hub.RunToEnd("Hub.Releases.Install", new { ReleaseId = release, ContourId = contour })).IsError("AlreadyInstalled");
        }

        /// <summary>
        /// Moving a released release to merged leaves master on the release head and tags 1.1 at
        /// that commit. An in-progress issue on its own branch is reported and flagged as needing a
        /// back-merge.
        /// </summary>
        [Fact]
        public async Task ChangeStateMergesTheReleaseIntoMasterByGitAndFlagsTheLiveBranches()
        {
            var (project, _, release) = await Release("released");
            var task = await Add("Issues.Add", new { ProjectId = project, Title = "live", Kind = "feature", Status = "in_progress", Branch = "task/live" });

            var merged = (await _hub.Run("Hub.Releases.ChangeState", new { Id = release, Status = "merged" })).Ok();

            Assert.Equal("merged", (string)merged["Status"]);
            Assert.Equal(new[] { "task/live" }, merged["NeedsBackMerge"].Select(b => (string)b));
            Assert.Equal(Sha("rel/1.1"), Sha("master"));
            // "1.1^{commit}" peels the tag to its commit, which shows a tag named 1.1 was created
            // at the release head.
            Assert.Equal(Sha("rel/1.1"), Sha("1.1^{commit}"));
            Assert.Equal("merged", (string)(await Get("Releases.Get", release))["Status"]);
            Assert.True((bool)(await Get("Issues.Get", task))["NeedsBackMerge"]);
        }

        /// <summary>
        /// Moving an approved release to released moves its in_release issue to released. A built
        /// adapter listed on the release is reported as "name:2.1.0" and becomes that image's
        /// CurrentVersion, replacing 2.0.0. ReleasedAt also gets set.
        /// </summary>
        [Fact]
        public async Task ChangeStateReleasesTheTasksAndMakesTheBuiltImagesCurrent()
        {
            var (project, _, release) = await Release("approved");
            var task = await Add("Issues.Add", new { ProjectId = project, Title = "shipped", Kind = "feature", Status = "in_release", ReleaseId = release, Branch = "task/shipped" });
            var image = "i" + Guid.NewGuid().ToString("N")[..8];
            // The AdapterImage is added through the generic CRUD model action, not through a
            // model-specific command.
            var imageId = await Add("System.CRUD.Models.Action", new { Model = "AdapterImage", Action = "Add", Data = new { Name = image, Project = "hub", Repositories = new[] { "core" }, CurrentVersion = "2.0.0" } });
            (await _hub.Run("Releases.Update", new { Model = new { Id = release, Adapters = new[] { new { Image = image, Version = "2.1.0", Built = true } } } })).Ok();

            // The release's Adapters entry is marked Built, which ties image and version to it
            // before the state change.
            var released = (await _hub.Run("Hub.Releases.ChangeState", new { Id = release, Status = "released" })).Ok();

            Assert.Equal(new[] { image + ":2.1.0" }, released["ImagesMarked"].Select(i => (string)i));
            Assert.Equal("released", (string)(await Get("Issues.Get", task))["Status"]);
            Assert.Equal("2.1.0", (string)Record(await _hub.Run("System.CRUD.Models.Action", new { Model = "AdapterImage", Action = "Get", Data = new { Id = imageId } }))["CurrentVersion"]);
            Assert.NotNull((DateTime?)(await Get("Releases.Get", release))["ReleasedAt"]);
        }

        /// <summary>
        /// Expects ReleaseNotFound for a missing id, ReleaseTransitionDenied for built to merged,
        /// and MergeGate for released to merged.
        /// </summary>
        [Fact]
        public async Task ChangeStateRefusesAMissingReleaseADeniedTransitionAndAMergeThroughTheGate()
        {
            // Both releases are recorded before master moves, so their FromCommit is still the old
            // master.
            var (_, _, built) = await Release("built");
            var (_, _, released) = await Release("released");
            // master moves on after the release branch was cut: the release branch no longer holds it
            Git(_work, "checkout", "--quiet", "master");
            Commit("b.txt", "hotfix\n", "hotfix");
            Git(_work, "push", "--quiet", "origin", "HEAD:refs/heads/master");
            var master = Sha("master");

            (await _hub.Run("Hub.Releases.ChangeState", new { Id = 987654321, Status = "testing" })).IsError("ReleaseNotFound");
            (await _hub.Run("Hub.Releases.ChangeState", new { Id = built, Status = "merged" })).IsError("ReleaseTransitionDenied");
            (await _hub.Run("Hub.Releases.ChangeState", new { Id = released, Status = "merged" })).IsError("MergeGate");
            // Master still points at the hotfix commit, and the release is still released, so the
            // gate refusal left neither the repository nor the record changed.
            Assert.Equal(master, Sha("master"));
            Assert.Equal("released", (string)(await Get("Releases.Get", released))["Status"]);
        }

        [Fact]
        public async Task GetDiffAnswersTheFileAtTheReleaseBoundsComputedByGit()
        {
            // The diff runs to its end, and the result carries both sides of the file and the
            // release's head commit.
            var (_, layer, release) = await Release("built");

            var end = (await _hub.RunToEnd("Hub.Releases.GetDiff", new { ReleaseId = release, Layer = layer, Path = "a.txt" })).Ok();

            Assert.Equal("one\n", (string)end["Result"]["Before"]);
            Assert.Equal("one\ntwo\n", (string)end["Result"]["After"]);
            Assert.Equal(Sha("rel/1.1"), (string)end["Result"]["HeadCommit"]);
        }

        [Fact]
        public async Task GetDiffRefusesWhatTheReleaseDoesNotHold()
        {
            // "other" is not among the release's ArtifactChanges layers, and b.txt is not listed
            // among the layer's files.
            var (_, layer, release) = await Release("built");

            (await _hub.RunToEnd("Hub.Releases.GetDiff", new { ReleaseId = 987654321, Layer = layer, Path = "a.txt" })).IsError("ReleaseNotFound");
            (await _hub.RunToEnd("Hub.Releases.GetDiff", new { ReleaseId = release, Layer = "other", Path = "a.txt" })).IsError("LayerNotChanged");
            (await _hub.RunToEnd("Hub.Releases.GetDiff", new { ReleaseId = release, Layer = layer, Path = "b.txt" })).IsError("PathNotInRelease");
        }

        /// <summary>
        /// The contour is not born, so the rollback script fails on its server. The test then
        /// checks what a failed rollback leaves behind.
        /// </summary>
        [Fact]
        public async Task RollbackRunsOnTheServerAgentAndLeavesTheInstallRollbackableWhenItFails()
        {
            // The contour is not on its server: the rollback's script fails there
            var (project, _, release) = await Release("testing");
            var (contour, server) = await Contour(project, "1.1", false);
            // The snapshot record is seeded directly under the name the install record will point
            // to.
            await Add("Snapshots.Add", new { ServerId = 1, ProjectId = project, ContourId = contour, Name = "20250101-000000", Databases = new[] { "app" }, Status = "ready", Kind = "pre_install" });
            // Phase 1 with status phase1_done matches what a successful install leaves behind,
            // which makes this install eligible for rollback.
            var install = await Add("ReleaseInstalls.Add", new { ReleaseId = release, ContourId = contour, PrevAppVersion = "1.0", SnapshotName = "20250101-000000", Phase = 1, Status = "phase1_done" });

            var end = await _hub.RunToEnd("Hub.Releases.Rollback", new { InstallId = install });

            end.IsError("ScriptFailed");
            // The contour is new, so the first operation filtered by its id is this rollback's
            // operation.
            var operation = Record(await _hub.Run("ServerOperations.QueryFilterFirst", new { Filter = new { Name = "ContourId", Type = "long", Compare = "Equal", Value = contour } }));
            Assert.Equal("Release.Rollback", (string)operation["Type"]);
            Assert.Equal("failed", (string)operation["Status"]);
            var log = OperationLog(server, operation);
            Assert.Contains($"RollbackRun: bash {Agents.Home(server)}/scripts/", log);
            // The script receives the contour name, the snapshot name, the previous version and
            // the database list, in that order.
            Assert.Contains($" prod 20250101-000000 1.0 app\n", log);
            // After the failure, the install is still phase1_done and the contour still runs 1.1,
            // so the install stays rollbackable.
            Assert.Equal("phase1_done", (string)(await Get("ReleaseInstalls.Get", install))["Status"]);
            Assert.Equal("1.1", (string)(await Get("Contours.Get", contour))["AppVersion"]);
        }

        /// <summary>
        /// Expects InstallNotFound for a missing id, InstallNotRollbackable for an install still
        /// installing, NoRollbackPoint for one without a SnapshotName, and SnapshotMissing for one
        /// whose named snapshot has no record.
        /// </summary>
        [Fact]
        public async Task RollbackRefusesAnInstallWithoutAPointToGoBackTo()
        {
            var (project, _, release) = await Release("testing");
            // An unborn contour is enough here, because every case is expected to be refused.
            var (contour, _) = await Contour(project, "1.1", false);
            var installing = await Add("ReleaseInstalls.Add", new { ReleaseId = release, ContourId = contour, PrevAppVersion = "1.0", SnapshotName = "x", Status = "installing" });
            var noSnapshot = await Add("ReleaseInstalls.Add", new { ReleaseId = release, ContourId = contour, PrevAppVersion = "1.0", Status = "failed" });
            var snapshotGone = await Add("ReleaseInstalls.Add", new { ReleaseId = release, ContourId = contour, PrevAppVersion = "1.0", SnapshotName = "gone", Status = "aborted" });

            (await _hub.RunToEnd("Hub.Releases.Rollback", new { InstallId = 987654321 })).IsError("InstallNotFound");
            (await _hub.RunToEnd("Hub.Releases.Rollback", new { InstallId = installing })).IsError("InstallNotRollbackable");
            (await _hub.RunToEnd("Hub.Releases.Rollback", new { InstallId = noSnapshot })).IsError("NoRollbackPoint");
            (await _hub.RunToEnd("Hub.Releases.Rollback", new { InstallId = snapshotGone })).IsError("SnapshotMissing");
        }
    }
}
