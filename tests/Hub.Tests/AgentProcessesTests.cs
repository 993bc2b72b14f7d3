/*
 * Drives the hub host end to end against real git repositories: each test builds projects, layers,
 * servers and contours through the host's commands, then checks what the started processes answer
 * and what they leave in git, in the database and in the agents' folders. Every test gets a fresh
 * bare repository from the constructor, with dev holding a.txt and three task branches pushed off
 * it. Asynchronous commands answer only a process id, and Finish waits for the engine's Ended
 * event, which OnEnded records, to turn that id into a result or an error. The git helpers run the
 * git binary directly, both to build fixtures and to read back what the processes did.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using ELTATIX.Common.Definitions.Process;
using Hub.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>
    /// The processes that run scripts on the servers' agents, through the host's dispatch, against a bare git repository
    /// the test makes: what git computes comes back; what needs docker fails here and takes the process's own error path.
    /// </summary>
    [Collection("hub")]
    public class AgentProcessesTests : IDisposable
    {
        /// <summary>
        /// Shared across the "hub" collection, so data these tests add stays in the host's
        /// database, and each name is made unique with a fresh guid fragment.
        /// </summary>
        private readonly HubFixture _hub;
        /// <summary>
        /// Outcomes of ended processes keyed by run id, filled from the engine's event thread and
        /// polled by the test thread, hence a concurrent dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<long, ProcessOutcome> _ended = new();
        /// <summary>
        /// A fresh temporary folder per test instance that holds the bare repository, its working
        /// clone and any fake binaries; Dispose deletes it recursively.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("hub-git-").FullName;
        /// <summary>
        /// Path of the bare repository that every layer and adapter repository in these tests
        /// points at.
        /// </summary>
        private readonly string _repo;
        /// <summary>
        /// Working clone of _repo that Push commits in; its checkout moves from branch to branch
        /// across calls.
        /// </summary>
        private readonly string _work;

        /// <summary>
        /// xUnit makes a new instance for each test, so this setup and the repository it builds run
        /// once per test.
        /// </summary>
        public AgentProcessesTests(HubFixture hub)
        {
            _hub = hub;
            // Subscribed before any process starts, so no Ended event for a process these tests
            // start is missed; Dispose unsubscribes to keep the shared engine from holding this
            // instance.
            _hub.Host.Engine.Ended += OnEnded;
            // the contour's drafts that other tests left would hold a task's start (DraftsPending)
            using (var db = new Npgsql.NpgsqlConnection(_hub.Host.Settings.Database))
            {
                db.Open();
                new Npgsql.NpgsqlCommand("DELETE FROM artifacts WHERE origin = 'draft'", db).ExecuteNonQuery();
            }
            // dev: a.txt; task/1 and task/2 change its first line each their own way; task/3 adds b.txt
            _repo = Path.Combine(_dir, "layer.git");
            // --initial-branch=dev makes dev the repository's default branch, which the layer
            // queries below read when no task is named.
            Git(_dir, "init", "--quiet", "--bare", "--initial-branch=dev", _repo);
            // The clone starts empty, so the first commit is made here and pushed explicitly to
            // dev.
            var work = _work = Path.Combine(_dir, "work");
            Git(_dir, "clone", "--quiet", _repo, work);
            Commit(work, "a.txt", "base\nline 2\n", "base");
            Git(work, "push", "--quiet", "origin", "HEAD:refs/heads/dev");
            // Each branch is reset onto origin/dev with -B, so all three fork from the same base
            // commit: task/1 and task/2 both rewrite line one of a.txt and so conflict with each
            // other, while task/3 only adds b.txt.
            foreach (var (branch, file, text) in new[] { ("task/1", "a.txt", "one\nline 2\n"), ("task/2", "a.txt", "two\nline 2\n"), ("task/3", "b.txt", "new\n") })
            {
                Git(work, "checkout", "--quiet", "-B", branch, "origin/dev");
                Commit(work, file, text, branch);
                Git(work, "push", "--quiet", "origin", $"HEAD:refs/heads/{branch}");
            }
        }

        /// <summary>
        /// Removes the handler before deleting the folder so a process ending late cannot write
        /// into a disposed instance.
        /// </summary>
        public void Dispose()
        {
            _hub.Host.Engine.Ended -= OnEnded;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Keyed by run id, so a second end for the same id overwrites the first.
        /// </summary>
        private void OnEnded(ProcessRun run, ProcessOutcome outcome) => _ended[run.Id] = outcome;

        /// <summary>
        /// Runs git in dir and returns its trimmed standard output, failing the test with git's
        /// stderr on a non-zero exit; trimming drops the trailing newline, so a file shown with git
        /// show reads without its last line break.
        /// </summary>
        internal static string Git(string dir, params string[] args)
        {
            var start = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            // The -c identity settings come before the subcommand so commits work on machines with
            // no global git identity.
            foreach (var arg in new[] { "-c", "user.name=test", "-c", "user.email=test@hub" }.Concat(args)) start.ArgumentList.Add(arg);
            // The null-forgiving operator assumes git is on PATH; Process.Start answers null only
            // when no process was started.
            using var git = Process.Start(start)!;
            var output = git.StandardOutput.ReadToEnd();
            var error = git.StandardError.ReadToEnd();
            git.WaitForExit();
            Assert.True(git.ExitCode == 0, $"git {string.Join(' ', args)}: {error}");
            return output.Trim();
        }

        private static void Commit(string work, string file, string text, string message)
        {
            File.WriteAllText(Path.Combine(work, file), text);
            Git(work, "add", file);
            Git(work, "commit", "--quiet", "-m", message);
        }

        /// <summary>The end of a process an Async front handler started, as the host prints it.</summary>
        private async Task<JObject> Finish(JObject started)
        {
            // Ok() fails the test unless the front handler answered success, and its ProcessId is
            // the run id the engine later reports to OnEnded.
            var id = (long)started.Ok()["ProcessId"];
            // Polls every 20 ms and fails once 60000 ms have passed, that is after about 3000
            // checks, without an end for this id.
            for (var waited = 0; !_ended.ContainsKey(id); waited += 20)
            {
                Assert.True(waited < 60000, $"process {id} did not end");
                await Task.Delay(20);
            }
            // The outcome is wrapped in the same Result or Error shape the host prints, so callers
            // can use Ok() and IsError on it as on a direct answer.
            var outcome = _ended[id];
            return outcome.Success
                ? new JObject { ["Result"] = outcome.Result }
                : new JObject { ["Error"] = new JObject { ["Code"] = outcome.Error?.Code, ["Message"] = outcome.Error?.Message } };
        }

        /// <summary>The one record a model command answered (each model's own answer names it Result, result or Model).</summary>
        internal static JObject Record(JObject answer) => (JObject)answer.Ok().Properties().First(p => p.Value is JObject).Value;

        /// <summary>
        /// Reads the Id of the single record an Add command answered, for chaining one entity into
        /// the next Add.
        /// </summary>
        private static long Id(JObject added) => (long)Record(added)["Id"];

        /// <summary>A project with one layer whose repository is the test's bare repository, and tasks on its branches.</summary>
        private async Task<(long Project, string Layer, long[] Tasks)> Project(params string[] taskBranches)
        {
            // "p" plus eight hex characters from a new guid, for example p3f2a9c1d, so projects
            // from different tests never share a name; the layer is that name with "-layer"
            // appended.
            var name = "p" + Guid.NewGuid().ToString("N")[..8];
            var project = Id(await _hub.Run("Projects.Add", new { Name = name }));
            // Kind "all" and Repo set to the test's bare repository make the layer's branches
            // those of _repo, which the assertions read back with git.
            var layer = Id(await _hub.Run("Layers.Add", new { Name = name + "-layer", Type = "unique", Kind = "all", Repo = _repo }));
            (await _hub.Run("ProjectLayers.Add", new { ProjectId = project, LayerId = layer })).Ok();
            var tasks = new List<long>();
            // One issue per branch, in the order given, so tasks[i] belongs to taskBranches[i]; an
            // empty list answers an empty array.
            foreach (var branch in taskBranches)
                tasks.Add(Id(await _hub.Run("Issues.Add", new { ProjectId = project, Title = branch, Kind = "feature", Status = "done", Branch = branch })));
            return (project, name + "-layer", tasks.ToArray());
        }

        /// <summary>A server named anew with a dynamic contour "dev" of the project; born (its folder on the server, with the
        /// module hub), its contour scripts run their success path.</summary>
        private async Task<(string Server, long Contour, string Folder)> Contour(long project, string status = "running", bool born = false)
        {
            // A fresh server name per call lets the local agents give each server its own home
            // folder.
            var server = "srv-" + Guid.NewGuid().ToString("N")[..8];
            var serverId = Id(await _hub.Run("Servers.Add", new { Name = server, Address = "127.0.0.1" }));
            var contour = Id(await _hub.Run("Contours.Add", new { ProjectId = project, ServerId = serverId, Name = "dev", Domain = server + ".test", Mode = "dynamic", Branch = "dev", Status = status }));
            // Home is where the local agent stands in for the server's filesystem, so the contour
            // folder is computed relative to it.
            var home = ((LocalAgents)_hub.Host.Engine.Agents).Home(server);
            // The folder is named after the project's stored name plus "-dev", the name given to
            // the contour.
            var folder = Path.Combine(home, "opt/contours", (string)Record(await _hub.Run("Projects.Get", new { Id = project }))["Name"] + "-dev");
            // Only a born contour runs Create, which waits through Finish for the server-side
            // scripts; without it the contour exists only as a registry row.
            if (born)
                (await Finish(await _hub.Run("Hub.Servers.Projects.Contours.Create", new { ContourId = contour, Modules = new[] { "hub" } }))).Ok();
            return (server, contour, folder);
        }

        /// <summary>A commit of the files given pushed onto a branch of the test's repository (made from another where named); its sha.</summary>
        private string Push(string branch, string from, params (string File, string Text)[] files)
        {
            // Fetches first, because the processes under test may have moved branches in _repo
            // since the clone last looked.
            Git(_work, "fetch", "--quiet", "origin");
            // With from null the branch is rebuilt from its own origin ref, so it must already
            // exist on origin; with from set, the branch is reset onto that other branch and its
            // old commits are dropped.
            Git(_work, "checkout", "--quiet", "-B", branch, "origin/" + (from ?? branch));
            foreach (var (file, text) in files)
            {
                // Creates parent folders so nested paths such as MODELS/.../Demo.json can be
                // written.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_work, file))!);
                File.WriteAllText(Path.Combine(_work, file), text);
                Git(_work, "add", file);
            }
            Git(_work, "commit", "--quiet", "-m", branch);
            Git(_work, "push", "--quiet", "origin", $"HEAD:refs/heads/{branch}");
            // Returns the sha of the pushed commit, which the tests compare with the commits the
            // processes report.
            return Git(_work, "rev-parse", "HEAD");
        }

        [Fact]
        public async Task BranchesGetAnswersTheBranchesOfTheLayerRepository()
        {
            // A project with its one layer and no tasks is enough for a branch listing.
            var (project, _, _) = await Project();

            var end = (await Finish(await _hub.Run("Hub.Projects.Branches.Get", new { ProjectId = project }))).Ok();

            // At this point the repository holds dev, task/1, task/2 and task/3; sorting them
            // ordinally matches the order the process is expected to answer.
            var git = Git(_dir, "--git-dir", _repo, "for-each-ref", "--format=%(refname:short)", "refs/heads").Split('\n').OrderBy(b => b, StringComparer.Ordinal);
            Assert.Equal(git, end["Result"]["Branches"].Select(b => (string)b));
            Assert.Equal(_repo, (string)end["Result"]["Repo"]);
        }

        [Fact]
        public async Task LayerFilesQueryListsTheFilesOfTheLayerRepository()
        {
            // This layer gives no Kind and is attached to no project, so the query reads it by id
            // alone.
            var layer = Id(await _hub.Run("Layers.Add", new { Name = "files-" + Guid.NewGuid().ToString("N")[..8], Type = "unique", Repo = _repo }));

            var files = (await _hub.Run("Hub.Layers.Files.Query", new { LayerId = layer })).Ok();

            // With no task named, the listing is read at dev, where only a.txt exists.
            Assert.Equal("dev", (string)files["Branch"]);
            Assert.Equal(new[] { "a.txt" }, files["Files"].Select(f => (string)f["Path"]));
            (await _hub.Run("Hub.Layers.Files.Query", new { LayerId = layer + 1000 })).IsError("LayerNotFound");
        }

        [Fact]
        public async Task ContoursQueryBuildsTheViewOnTheBuilder()
        {
            // Only the project's id is used; the view is built from the two servers and two
            // contours added below.
            var (project, _, _) = await Project();
            var server = Id(await _hub.Run("Servers.Add", new { Name = "view-" + project, Address = "127.0.0.1" }));
            var other = Id(await _hub.Run("Servers.Add", new { Name = "prod-" + project, Address = "10.0.0.2" }));
            (await _hub.Run("Contours.Add", new { ProjectId = project, ServerId = server, Name = "dev", Domain = "dev.view.test", Mode = "dynamic", Branch = "dev", Status = "running", UpdatedAt = "2026-12-10T10:00:00Z" })).Ok();
            (await _hub.Run("Contours.Add", new { ProjectId = project, ServerId = other, Name = "prod", Domain = "view.test", Mode = "sealed", AppVersion = "1.0.0", Status = "stopped" })).Ok();

            // This query answers at once rather than through a process, so no Finish is needed.
            var view = (await _hub.Run("Hub.Projects.Contours.Query", new { ProjectId = project })).Ok();

            var contour = view["Contours"].Single(c => (string)c["ContourName"] == "dev");
            Assert.Equal("2026-12-10T10:00:00Z", contour["UpdatedAt"].ToString(Newtonsoft.Json.Formatting.None).Trim('"'));
            // Maps the view's fields back to what Contours.Add stored: SourceBranch is the branch,
            // Stand the domain, and platform holds mode and status.
            Assert.Equal(("dev", "dev.view.test", "dynamic", "running"), ((string)contour["SourceBranch"], (string)contour["Stand"], (string)contour["platform"]["Mode"], (string)contour["platform"]["Status"]));
            // Servers is an object keyed by server name, here picked out by the name the server
            // was added under.
            Assert.Equal("127.0.0.1", (string)((JObject)contour["Servers"]).Properties().Single(p => p.Name == "view-" + project).Value["Address"]);
            var sealedOne = view["Contours"].Single(c => (string)c["ContourName"] == "prod");
            // The sealed contour shows its AppVersion instead of a branch and lists only its own
            // server.
            Assert.Equal(("view.test", "1.0.0", "prod-" + project), ((string)sealedOne["Stand"], (string)sealedOne["platform"]["AppVersion"], ((JObject)sealedOne["Servers"]).Properties().Single().Name));
        }

        [Fact]
        public async Task MergeCheckFindsTheTaskThatConflicts()
        {
            // Branches are given out of order so that tasks[2] is task/2, the one that clashes
            // with task/1.
            var (project, _, tasks) = await Project("task/1", "task/3", "task/2");

            // task/1 edits a.txt and task/3 adds b.txt, so the two merge cleanly and each row
            // reads "merged".
            var clean = (await _hub.Run("Hub.Releases.MergeCheck", new { ProjectId = project, Tasks = new[] { tasks[0], tasks[1] } })).Ok();
            Assert.True((bool)clean["Ok"]);
            Assert.Equal(new[] { "merged", "merged" }, clean["Rows"].Select(r => (string)r["Status"]));

            // Adding task/2 makes line one of a.txt disagree with task/1; the check answers Ok
            // false and marks that task's row.
            var conflicting = (await _hub.Run("Hub.Releases.MergeCheck", new { ProjectId = project, Tasks = tasks })).Ok();
            Assert.False((bool)conflicting["Ok"]);
            var row = conflicting["Rows"].Single(r => (string)r["Status"] == "conflict");
            Assert.Equal(tasks[2], (long)row["IssueId"]);
            Assert.Equal(new[] { "a.txt" }, row["Files"].Select(f => (string)f));
            // A task that dev already holds, though dev has gone on since, is up to date
            Push("dev", "task/3", ("e.txt", "more\n"));
            // Dev now contains task/3's commit plus a newer e.txt commit on top, so task/3 has
            // nothing left to merge and its row reads "uptodate".
            var held = (await _hub.Run("Hub.Releases.MergeCheck", new { ProjectId = project, Tasks = new[] { tasks[1] } })).Ok();
            Assert.Equal((true, "uptodate"), ((bool)held["Ok"], (string)held["Rows"].Single()["Status"]));
        }

        [Fact]
        public async Task GetDiffAnswersTheFileBeforeAndAfterTheTask()
        {
            // The layer name is needed because the diff is asked per layer and file path.
            var (_, layer, tasks) = await Project("task/1");

            var end = (await Finish(await _hub.Run("Hub.Tasks.GetDiff", new { IssueId = tasks[0], Layer = layer, Path = "a.txt" }))).Ok();

            // Before is a.txt on dev, where task/1 forked from, and After is a.txt at the head of
            // task/1.
            Assert.Equal("base\nline 2\n", (string)end["Result"]["Before"]);
            Assert.Equal("one\nline 2\n", (string)end["Result"]["After"]);
            Assert.Equal(Git(_dir, "--git-dir", _repo, "rev-parse", "task/1"), (string)end["Result"]["HeadCommit"]);
        }

        [Fact]
        public async Task CertReachesTheServerAgentAndMarksItsOperationFailedWhereTheDnsApiIsUnreachable()
        {
            // This project has no layer; the certificate process needs only the contour's server,
            // name and domain.
            var name = "c" + Guid.NewGuid().ToString("N")[..8];
            var project = Id(await _hub.Run("Projects.Add", new { Name = name }));
            var server = Id(await _hub.Run("Servers.Add", new { Name = name + "-srv", Address = "127.0.0.1" }));
            var contour = Id(await _hub.Run("Contours.Add", new { ProjectId = project, ServerId = server, Name = "dev", Domain = name + ".test", Mode = "dynamic", Branch = "dev", Status = "running" }));

            // The DNS API cannot be reached here, so the process ends with an error, and Finish
            // wraps it in the Error shape for IsError.
            var end = await Finish(await _hub.Run("Hub.Servers.Projects.Contours.Cert", new { ContourId = contour }));

            end.IsError("CertIssueFailed");
            // Finds the journal entry the certificate process opened, filtered by the contour's
            // id.
            var operation = Record(await _hub.Run("ServerOperations.QueryFilterFirst", new { Filter = new { Name = "ContourId", Type = "long", Compare = "Equal", Value = contour } }));
            Assert.Equal("failed", (string)operation["Status"]);
            // The server's own agent ran the posted script with the contour's arguments, and keeps its log where the operation says
            var log = (await _hub.Run("Hub.Servers.Operations.GetLog", new { OperationId = (long)operation["Id"], Offset = 0 })).Ok();
            Assert.True((bool)log["Exists"]);
            // The script path lies under the agent root folder named after the server, which shows
            // the server's own agent ran it rather than the builder's.
            Assert.Contains($"DnsRecords: bash {Path.Combine(((LocalAgents)_hub.Host.Engine.Agents).Root, name + "-srv")}/scripts/", (string)log["Chunk"]);
            // The arguments are the project name, the contour name, its domain and the server
            // address, in that order.
            Assert.Contains($" {name} dev {name}.test 127.0.0.1\n", (string)log["Chunk"]);
            // The script's own failure message in the log marks that the script itself reported
            // the record was not made.
            Assert.Contains("не создана", (string)log["Chunk"]);
        }

        [Fact]
        public async Task ImageBuildClonesOnTheBuilderIsMarkedFailedWhereDockerFailsAndIsBuiltWithEachRefOnceWhereItRuns()
        {
            // The image reads from an adapter repository pointing at the test's bare repository,
            // on the task/3 branch.
            var name = "img" + Guid.NewGuid().ToString("N")[..8];
            (await _hub.Run("AdapterRepositories.Add", new { Name = name + "-src", Repo = _repo, MainBranch = "dev" })).Ok();
            (await _hub.Run("AdapterImages.Add", new { Name = name, Project = "App/App.csproj", Kind = "docker", VersionLine = "1.0", Repositories = new[] { name + "-src" } })).Ok();
            // The builder's docker: one that fails (this machine may hold a docker client without an engine), then one that succeeds
            var bin = Directory.CreateDirectory(Path.Combine(_dir, "bin")).FullName;
            // A shell script named docker that writes to stderr and exits 1 stands in for the
            // builder's docker.
            File.WriteAllText(Path.Combine(bin, "docker"), "#!/bin/sh\necho 'docker: no engine' >&2\nexit 1\n");
            // Without the execute bit the shell would not run the fake, and a real docker further
            // along PATH would be used.
            File.SetUnixFileMode(Path.Combine(bin, "docker"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // PATH is process-wide and shared by every test in the collection, so its old value is
            // kept and restored in the finally block.
            var path = Environment.GetEnvironmentVariable("PATH");
            // Prepending bin puts the fake ahead of any real docker, while git is still found
            // further along.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                // The build runs on the builder agent, which clones the asked branch with the real
                // git and then calls docker.
                var end = await Finish(await _hub.Run("Hub.Adapters.Images.Build", new { Image = name, Branch = "task/3" }));

                end.IsError("ImageBuildFailed");
                // The build record is looked up by image name, which is unique to this test.
                var build = Record(await _hub.Run("AdapterImageBuilds.QueryFilterFirst", new { Filter = new { Name = "Image", Type = "string", Compare = "Equal", Value = name } }));
                Assert.Equal("failed", (string)build["Status"]);
                // The builder ran the posted script with the build's arguments: git cloned the asked branch for real, docker failed
                var log = await File.ReadAllTextAsync(Path.Combine(((LocalAgents)_hub.Host.Engine.Agents).Root, "builder_main", "var/lib/sal-agent/operations", (string)build["LogName"] + ".log"));
                // Each REF line is repository name, branch and the sha git resolved for that
                // branch, so the clone took task/3 at its current head.
                Assert.Contains($"REF={name}-src|task/3|{Git(_dir, "--git-dir", _repo, "rev-parse", "task/3")}", log);
                Assert.Contains("docker: no engine", log);

                // With a docker that succeeds, the build is published and each repository's ref is recorded once
                File.WriteAllText(Path.Combine(bin, "docker"), "#!/bin/sh\nexit 0\n");
                // Rewriting the same file swaps the fake for one that exits 0, and the next build
                // of the same image and branch is expected to succeed.
                var built = (await Finish(await _hub.Run("Hub.Adapters.Images.Build", new { Image = name, Branch = "task/3" }))).Ok()["Result"]["Build"];
                Assert.Equal(("built", name + "-src"), ((string)built["Status"], (string)built["Refs"].Single()["Repository"]));
            }
            finally
            {
                // Restored even when an assertion throws, so later tests see the original PATH.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public async Task ResolvedConflictLetsTheWaitingReleaseBuildGoOn()
        {
            // task/1 and task/2 clash on a.txt, so the release build is bound to stop on a
            // conflict.
            var (project, layer, tasks) = await Project("task/1", "task/2");

            (await _hub.Run("Hub.Releases.Build", new { ProjectId = project, Version = "1.0.0", Tasks = tasks })).Ok();
            // Null until the first query; the loop re-reads the release's record until its status
            // is conflict.
            JObject release = null;
            for (var waited = 0; release == null || (string)release["Status"] != "conflict"; waited += 50)
            {
                // Fails at once if the build rejected the release instead of stopping, or if 60000
                // ms pass without a conflict.
                Assert.True(waited < 60000 && (string)release?["Status"] != "rejected", $"the build did not stop on the conflict: {release}");
                await Task.Delay(50);
                // Default = true is passed with the filter; the loop condition handles a release
                // with no conflict status yet.
                release = Record(await _hub.Run("Releases.QueryFilterFirst", new { Filter = new { Name = "ProjectId", Type = "long", Compare = "Equal", Value = project }, Default = true }));
            }
            // The conflict lists one target, the layer, whose only conflicting file is a.txt.
            Assert.Equal(new[] { "a.txt" }, release["Conflict"]["Targets"].Single()["Files"].Select(f => (string)f));
            var sides = (await _hub.Run("Hub.Releases.Conflicts.File", new { ReleaseId = (long)release["Id"], Target = layer, Path = "a.txt" })).Ok();
            // The three sides are a.txt at the merge base on dev, on the first task branch and on
            // the second.
            Assert.Equal(("base\nline 2\n", "one\nline 2\n", "two\nline 2\n"), ((string)sides["Base"], (string)sides["Ours"], (string)sides["Theirs"]));

            // Continue with a merged content writes that content to the release branch and lets
            // the waiting build go on.
            var resolved = await Finish(await _hub.Run("Hub.Releases.Conflicts.Resolve", new { ReleaseId = (long)release["Id"], Decision = "continue", Files = new[] { new { Target = layer, Path = "a.txt", Content = "one and two\nline 2\n" } } }));

            resolved.Ok();
            var branch = (string)release["Conflict"]["ReleaseBranch"];
            // Git() trims its output, so the final newline of the resolved content does not appear
            // here.
            Assert.Equal("one and two\nline 2", Git(_dir, "--git-dir", _repo, "show", $"{branch}:a.txt"));
            // The build wakes on the event, takes the resolved branch and goes on to the steps that need docker
            var build = (long)release["ProcessId"];
            // Waits up to 60000 ms in 50 ms steps for the build process to end after waking.
            for (var waited = 0; !_ended.ContainsKey(build); waited += 50)
            {
                Assert.True(waited < 60000, "the build did not go on");
                await Task.Delay(50);
            }
            var after = Record(await _hub.Run("Releases.Get", new { Id = (long)release["Id"] }));
            // The release stays in building and its conflict is cleared, while the process itself
            // ends with ScriptFailed from the steps that need docker.
            Assert.Equal("building", (string)after["Status"]);
            Assert.Equal(JTokenType.Null, after["Conflict"].Type);
            // Indexing _ended is safe here because the loop above only exits once the id is
            // present.
            Assert.Equal("ScriptFailed", _ended[build].Error.Code);
            // and its journal entry is closed failed
            Assert.Equal("failed", (string)Record(await _hub.Run("ServerOperations.Get", new { Id = (long)after["OperationId"] }))["Status"]);
        }

        [Fact]
        public async Task LayerArtifactsAreListedAndReadAtTheTasksBranchOfTheLayerRepository()
        {
            // The files are pushed on a new branch forked from dev, so dev itself holds none of
            // these artifacts.
            var head = Push("task/models", "dev",
                ("MODELS/ELTATIX/PROCESS/Demo.json", "{\n  \"Name\": \"Demo.Run\",\n  \"Steps\": 2\n}\n"),
                ("MODELS/FPH/FRONT/DemoStart.json", "{\n  \"Method\": \"Demo.Start\",\n  \"ProcessName\": \"Demo.Run\"\n}\n"),
                ("SOURCES/ELTATIX/PROCESS/Demo.cs", "class Demo { }\n"));
            // The task is created on the branch just pushed, so its artifacts are read at
            // task/models.
            var (project, layer, tasks) = await Project("task/models");

            // Refs answers which ref and commit each layer was read at; Task true marks the task's
            // branch rather than dev.
            var listed = (await _hub.Run("Hub.Layers.Artifacts.Query", new { ProjectId = project, IssueId = tasks[0] })).Ok();
            var point = listed["Refs"].Single();
            Assert.Equal(("task/models", head, true), ((string)point["Ref"], (string)point["Commit"], (bool)point["Task"]));
            var process = listed["Items"].Single(i => (string)i["Category"] == "PROCESS");
            // The PROCESS item takes its ProcessName from the model's Name, and Fph lists the
            // front models whose ProcessName matches it, here Demo.Start.
            Assert.Equal(("Demo", "Demo.Run", "Demo.Start"), ((string)process["Name"], (string)process["ProcessName"], (string)process["Fph"].Single()));

            // Project, Category and TypeName together locate MODELS/ELTATIX/PROCESS/Demo.json and
            // its source SOURCES/ELTATIX/PROCESS/Demo.cs.
            var read = (await _hub.Run("Hub.Layers.Artifacts.Get", new { ProjectId = project, IssueId = tasks[0], Project = "ELTATIX", Category = "PROCESS", TypeName = "Demo" })).Ok();
            // The model text comes back byte for byte, newlines included.
            Assert.Equal("{\n  \"Name\": \"Demo.Run\",\n  \"Steps\": 2\n}\n", (string)read["Model"]);
            Assert.Equal("class Demo { }\n", (string)read["Code"]);
            // Outside the task the layer is read at dev, which has no such artifact
            (await _hub.Run("Hub.Layers.Artifacts.Get", new { ProjectId = project, Project = "ELTATIX", Category = "PROCESS", TypeName = "Demo" })).IsError("ArtifactNotFound");
            // A layer named outside the project is not read
            var (other, _, _) = await Project();
            (await _hub.Run("Hub.Layers.Artifacts.Get", new { ProjectId = other, Layer = layer, Project = "ELTATIX", Category = "PROCESS", TypeName = "Demo" })).IsError("LayerNotFound");
        }

        [Fact]
        public async Task BranchProtectionIsSetInEachRunningContourOfTheProject()
        {
            // A project with one layer, used for two contours on two fresh servers.
            var (project, _, _) = await Project();
            // Its running contour is the only one the protection process is expected to answer,
            // hence the Single below.
            await Contour(project);
            // A stopped contour on another server that protection is expected to skip.
            await Contour(project, "stopped");

            var on = (await Finish(await _hub.Run("Hub.Projects.ProtectBranches", new { ProjectId = project, Enabled = true }))).Ok()["Result"];

            // The contour answers its own branch (its registry row's) and protection; the hub's own contour is not touched
            var contour = on["Contours"].Single();
            // Branch is the contour's own, taken from its registry row, which here is dev.
            Assert.Equal(("dev", "dev", true), ((string)contour["ContourName"], (string)contour["Branch"], (bool)contour["Protected"]));
            // The hub's own contour answers an empty branch list, so enabling a project's
            // protection does not reach the hub itself.
            Assert.Empty((await _hub.Run("Dynamic.Protection.Get {}")).Ok()["Branches"]);
            // The project's own flag is stored as well as being applied in its contours.
            Assert.True((bool)Record(await _hub.Run("Projects.Get", new { Id = project }))["ProtectBranches"]);
            // Turning protection off runs the same process and answers each contour unprotected.
            var off = (await Finish(await _hub.Run("Hub.Projects.ProtectBranches", new { ProjectId = project, Enabled = false }))).Ok()["Result"];
            Assert.False((bool)off["Contours"].Single()["Protected"]);
        }

        [Fact]
        public async Task ReleaseBranchIsCutATaskMergedIntoItAndTheProjectsContourMarked()
        {
            // One layer to start; fifteen more are added at the end to check a larger count.
            var (project, layer, _) = await Project();
            // The contour is not born, only registered, yet it still takes the mark.
            var (_, contour, _) = await Contour(project);

            // Cutting rel/1.0 from dev reports the sha it started at, equal to dev's head.
            var cut = (await Finish(await _hub.Run("Hub.Releases.Branches.Create", new { ProjectId = project, Name = "rel/1.0", From = "dev" }))).Ok()["Result"]["Layers"].Single();
            Assert.Equal(("created", Git(_dir, "--git-dir", _repo, "rev-parse", "dev")), ((string)cut["Status"], (string)cut["Sha"]));

            // rel/1.0 equals dev and task/3 forks from dev, so the merge moves rel/1.0 onto
            // task/3's commit and tags it v1.0.
            var merged = (await Finish(await _hub.Run("Hub.Releases.Merge", new { ProjectId = project, From = "task/3", To = "rel/1.0", Tag = "v1.0" }))).Ok()["Result"];
            var head = Git(_dir, "--git-dir", _repo, "rev-parse", "rel/1.0");
            Assert.Equal(Git(_dir, "--git-dir", _repo, "rev-parse", "task/3"), head);
            // ^{commit} peels the tag to a commit, so the check holds whether the tag is
            // lightweight or annotated.
            Assert.Equal((head, head), ((string)merged["Layers"].Single()["Commit"], Git(_dir, "--git-dir", _repo, "rev-parse", "v1.0^{commit}")));
            // The contour took the mark and answered its own branch, which its registry row keeps
            Assert.Equal(new[] { layer[..^"-layer".Length] + "/dev" }, merged["Marked"].Select(m => (string)m));
            Assert.Empty(merged["MarkFailed"]);
            // Marking does not move the contour: its registry row still reads dev.
            Assert.Equal("dev", (string)Record(await _hub.Run("Contours.Get", new { Id = contour }))["Branch"]);
            // A second merge into the same branch is a mark of its own
            Push("task/4", "rel/1.0", ("d.txt", "four\n"));
            // task/4 was forked from rel/1.0, so this merge is another fast-forward and marks the
            // same contour again.
            var again = (await Finish(await _hub.Run("Hub.Releases.Merge", new { ProjectId = project, From = "task/4", To = "rel/1.0" }))).Ok()["Result"];
            Assert.Equal(merged["Marked"], again["Marked"]);
            // A branch that the release already holds merges as it is, though the release has gone on since
            var held = (await Finish(await _hub.Run("Hub.Releases.Merge", new { ProjectId = project, From = "task/3", To = "rel/1.0" }))).Ok()["Result"];
            // task/3 is already in rel/1.0, so the merge answers the release branch's current
            // head, which now includes task/4.
            Assert.Equal(Git(_dir, "--git-dir", _repo, "rev-parse", "rel/1.0"), (string)held["Layers"].Single()["Commit"]);
            // Each of sixteen layers answers its branch and its merge
            for (var i = 0; i < 15; i++)
                (await _hub.Run("ProjectLayers.Add", new { ProjectId = project, LayerId = Id(await _hub.Run("Layers.Add", new { Name = $"{layer}-{i}", Type = "unique", Kind = "all", Repo = _repo })) })).Ok();
            // Sixteen layers, the original and fifteen numbered ones, all on the same repository,
            // each answer their own branch creation.
            Assert.Equal(16, (await Finish(await _hub.Run("Hub.Releases.Branches.Create", new { ProjectId = project, Name = "rel/2.0", From = "dev" }))).Ok()["Result"]["Layers"].Count());
            // Each of the sixteen layers answers its own merge line.
            Assert.Equal(16, (await Finish(await _hub.Run("Hub.Releases.Merge", new { ProjectId = project, From = "task/3", To = "rel/2.0" }))).Ok()["Result"]["Layers"].Count());
            // The delete process is started directly with the list of all sixteen layer names and
            // run to its end, and answers one branch per layer.
            Assert.Equal(16, (await _hub.RunToEnd("ELTATIX.Start", new { Process = "Hub.Common.Releases.Branches.Delete", InitObject = new { ProjectId = project, Name = "rel/2.0", Layers = Enumerable.Range(0, 15).Select(i => $"{layer}-{i}").Append(layer) } })).Ok()["Result"]["Branches"].Count());
        }

        [Fact]
        public async Task ReleaseUpdatesTheContourThroughItsServersAgentWhoseLogIsRead()
        {
            // The layer name yields the project name used in the agent's log name below.
            var (project, layer, _) = await Project();
            // born: true runs Create first, so the contour folder with its .env exists on the
            // server.
            var (server, contour, folder) = await Contour(project, born: true);
            // The release is added directly in status built, with two adapters given as hub then
            // auth.
            var release = Id(await _hub.Run("Releases.Add", new
            {
                ProjectId = project, Version = "1.0.0", Branch = "rel/1.0", Status = "built",
                Adapters = new[] { new { Image = "hub", Version = "2.0.0" }, new { Image = "auth", Version = "1.2.0" } }
            }));

            // UpdateContours answers one started process per contour asked, without waiting for
            // them.
            var started = (await Finish(await _hub.Run("Hub.Releases.UpdateContours", new { ReleaseId = release, ContourIds = new[] { contour } }))).Ok()["Result"]["Contours"].Single();

            Assert.Equal(contour, (long)started["ContourId"]);
            (await Finish(new JObject { ["ProcessId"] = started["ProcessId"] })).Ok();
            // Both conditions are needed: the contour also has the Create operation from its
            // birth.
            var operation = Record(await _hub.Run("ServerOperations.QueryFilterFirst", new { Filter = new { Operator = "And", Conditions = new object[] { new { Name = "ContourId", Type = "long", Compare = "Equal", Value = contour }, new { Name = "Type", Type = "string", Compare = "Equal", Value = "Release.UpdateContours" } } } }));
            // The server's agent ran the script with the release's adapters in their order, each service set by update-service.sh
            var log = (await _hub.Run("Hub.Servers.Agents.GetLog", new { Agent = server, LogName = $"adapters_{layer[..^"-layer".Length]}-dev_{(long)operation["Id"]}" })).Ok();
            // The script's arguments list auth before hub, which is not the order they were given
            // to Releases.Add.
            Assert.Contains(" dev auth 1.2.0 hub 2.0.0\n", (string)log["Chunk"]);
            // The .env in the contour folder now carries the hub service's new version.
            Assert.Contains("HUB_VERSION=2.0.0", File.ReadAllLines(Path.Combine(folder, ".env")));
            (await _hub.Run("Hub.Servers.Agents.GetLog", new { Agent = "nobody", LogName = "x" })).IsError("AgentNotFound");
        }

        [Fact]
        public async Task ContourIsSnapshottedTheSnapshotDeletedAndTheContourRemovedOnItsServer()
        {
            // The layer is unused here; the contour needs the project.
            var (project, layer, _) = await Project();
            // A born contour has the folder into which snapshots are written.
            var (_, contour, folder) = await Contour(project, born: true);

            // Only the app database is dumped; the answer carries the snapshot's name, id and
            // size.
            var taken = (await Finish(await _hub.Run("Hub.Servers.Projects.Contours.Snapshots.Create", new { ContourId = contour, Databases = new[] { "app" } }))).Ok()["Result"];
            // Dumps are written as snapshots/<SnapshotName>/<database>.dump inside the contour
            // folder.
            var dump = Path.Combine(folder, "snapshots", (string)taken["SnapshotName"], "app.dump");
            // The reported size must match the dump file on disk byte for byte.
            Assert.Equal(new FileInfo(dump).Length, (long)taken["SizeBytes"]);
            Assert.Equal("ready", (string)Record(await _hub.Run("Snapshots.Get", new { Id = (long)taken["SnapshotId"] }))["Status"]);

            (await _hub.Run("Hub.Servers.Projects.Contours.Snapshots.Delete", new { SnapshotId = (long)taken["SnapshotId"] })).Ok();
            // Deleting removes the snapshot's whole folder, not only the dump.
            Assert.False(Directory.Exists(Path.GetDirectoryName(dump)));
            (await _hub.Run("Snapshots.Get", new { Id = (long)taken["SnapshotId"] })).IsError("EntityNotFound");

            // Remove deletes the contour folder on its server, then its record, and closes its
            // operation as succeeded.
            var removed = (await Finish(await _hub.Run("Hub.Servers.Projects.Contours.Remove", new { ContourId = contour }))).Ok()["Result"];
            Assert.False(Directory.Exists(folder));
            (await _hub.Run("Contours.Get", new { Id = contour })).IsError("EntityNotFound");
            Assert.Equal("succeeded", (string)Record(await _hub.Run("ServerOperations.Get", new { Id = (long)removed["OperationId"] }))["Status"]);
        }

        [Fact]
        public async Task TaskStartsOnItsContourIsReadWithItsChangesAndDraftsAndIsDoneOnlyWithoutDrafts()
        {
            // The layer is where the draft event below is put.
            var (project, layer, _) = await Project();
            // A running contour that Start moves onto the task's branch.
            var (_, contour, _) = await Contour(project);
            // Hub.Tasks.Add runs as a process, and its result carries the new issue's id.
            var issue = (long)(await Finish(await _hub.Run("Hub.Tasks.Add", new { ProjectId = project, Title = "Demo", Kind = "feature", Slug = "demo" }))).Ok()["Result"]["IssueId"];

            // The hub's own contour's branch, read before Start, to show Start leaves it alone.
            var own = (string)(await _hub.Run("Dynamic.Protection.Get {}")).Ok()["Branch"];
            // Start creates the task's branch in the layer repository and answers its name.
            var branch = (string)(await Finish(await _hub.Run("Hub.Tasks.Start", new { IssueId = issue, ContourId = contour }))).Ok()["Result"]["Branch"];

            // The new branch starts exactly at dev's head.
            Assert.Equal(Git(_dir, "--git-dir", _repo, "rev-parse", "dev"), Git(_dir, "--git-dir", _repo, "rev-parse", branch));
            // The contour moved to the task's branch, the hub's own contour did not
            Assert.Equal((branch, own), ((string)Record(await _hub.Run("Contours.Get", new { Id = contour }))["Branch"], (string)(await _hub.Run("Dynamic.Protection.Get {}")).Ok()["Branch"]));
            // A commit on the task's branch and a draft in its contour
            var head = Push(branch, null, ("c.txt", "new\n"));
            // A unique event name, so the draft can be picked out among others in the shared
            // database.
            var name = "Paid" + Guid.NewGuid().ToString("N")[..8];
            (await _hub.Run("System.Event.Upsert", new { Name = name, Description = "paid", Exposure = "Both", Properties = new[] { new { Name = "OrderId", Type = "long" } }, Layer = layer })).Ok();

            // The task card gathers commits on its branch, changed files against dev and drafts in
            // its contour.
            var card = (await Finish(await _hub.Run("Hub.Tasks.Get", new { Id = issue }))).Ok()["Result"];
            Assert.Equal(head, (string)card["Commits"].Single()["Sha"]);
            Assert.Equal(("c.txt", "added"), ((string)card["Changes"].Single()["Files"].Single()["FilePath"], (string)card["Changes"].Single()["Files"].Single()["Status"]));
            Assert.Equal(layer, (string)card["Drafts"].Single(d => (string)d["Name"] == name)["Layer"]);
            var items = (await _hub.Run("Hub.Tasks.Artifacts.Get", new { IssueId = issue })).Ok();
            Assert.Equal("EVENT", (string)items["Items"].Single(i => (string)i["Name"] == name)["Project"]);
            // Git is null because the event exists only as a draft and not yet in the layer
            // repository.
            var draft = (await _hub.Run("Hub.Tasks.Drafts.Get", new { IssueId = issue, Project = "EVENT", Category = "CATALOG", TypeName = name })).Ok();
            Assert.Equal((JTokenType.Null, "paid"), (draft["Git"].Type, (string)JObject.Parse((string)draft["Draft"])["Description"]));

            (await Finish(await _hub.Run("Hub.Tasks.ChangeState", new { Id = issue, Status = "done" }))).IsError("TaskHasDrafts");
            (await _hub.Run("System.Event.Remove", new { Name = name })).Ok();
            (await Finish(await _hub.Run("Hub.Tasks.ChangeState", new { Id = issue, Status = "done" }))).Ok();
            // After the drafts are gone the task can be done, and its artifact changes record the
            // branch head at that moment.
            var done = Record(await _hub.Run("Issues.Get", new { Id = issue }));
            Assert.Equal(("done", head), ((string)done["Status"], (string)done["ArtifactChanges"].Single()["HeadCommit"]));
            // Released into dev and its branch deleted, the task's diff is read from the snapshot its changes hold
            Git(_work, "push", "--quiet", "origin", $"{head}:refs/heads/dev", $":refs/heads/{branch}");
            // With the branch gone, the diff comes from the head commit the task's changes
            // recorded: c.txt did not exist before, so Before is empty.
            var diff = (await Finish(await _hub.Run("Hub.Tasks.GetDiff", new { IssueId = issue, Layer = layer, Path = "c.txt" }))).Ok()["Result"];
            Assert.Equal(("", "new\n", head), ((string)diff["Before"], (string)diff["After"], (string)diff["HeadCommit"]));
        }

        [Fact]
        public async Task TaskTakesACodeRepositoryOnItsBranchAndDeploysAnImageToItsContour()
        {
            // The layer name is the base of the code repository's name.
            var (project, layer, _) = await Project();
            // A born contour, so the image deploy can update its services.
            var (server, contour, _) = await Contour(project, born: true);
            // A second bare repository, apart from the layer's, for the task's code.
            var code = Path.Combine(_dir, "code.git");
            Git(_dir, "init", "--quiet", "--bare", "--initial-branch=dev", code);
            // Copies dev from the layer repository so the code repository has a main branch to
            // fork from.
            Git(_dir, "--git-dir", code, "fetch", "--quiet", _repo, "dev:dev");
            var repository = Id(await _hub.Run("AdapterRepositories.Add", new { Name = layer + "-code", Repo = code, MainBranch = "dev" }));
            (await _hub.Run("ProjectRepositories.Add", new { ProjectId = project, RepositoryId = repository })).Ok();
            // The issue already names its branch and contour, which the repository and deploy
            // steps use.
            var issue = Id(await _hub.Run("Issues.Add", new { ProjectId = project, Title = "code", Kind = "feature", Status = "in_progress", Branch = "task/code", ContourId = contour }));

            // Adding the repository to the task creates task/code in it at dev.
            var added = (await Finish(await _hub.Run("Hub.Tasks.Repositories.Add", new { IssueId = issue, Repositories = new[] { layer + "-code" } }))).Ok()["Result"];

            Assert.Equal(new[] { layer + "-code" }, added["Repositories"].Select(r => (string)r));
            // The task's branch in the code repository starts at that repository's dev head.
            Assert.Equal(Git(_dir, "--git-dir", code, "rev-parse", "dev"), Git(_dir, "--git-dir", code, "rev-parse", "task/code"));
            (await Finish(await _hub.Run("Hub.Tasks.Repositories.Add", new { IssueId = issue, Repositories = new[] { layer + "-code" } }))).IsError("RepositoriesAlreadyAdded");

            // Deploys one image version to the task's contour through the server's agent.
            var deployed = (await Finish(await _hub.Run("Hub.Tasks.Images.Deploy", new { IssueId = issue, ContourId = contour, Image = "auth", Version = "1.2.3" }))).Ok()["Result"];
            var operation = Record(await _hub.Run("ServerOperations.Get", new { Id = (long)deployed["OperationId"] }));
            Assert.Equal(("succeeded", "Contour.UpdateService"), ((string)operation["Status"], (string)operation["Type"]));
            // Local maps the operation's log path on the server to a path on this machine's agent
            // folder, whose log names the contour, the image and the version.
            Assert.Contains($"{layer[..^"-layer".Length]}-dev: auth 1.2.3", File.ReadAllText(((LocalAgents)_hub.Host.Engine.Agents).Local(server, (string)operation["LogFile"])));
        }
    }
}
