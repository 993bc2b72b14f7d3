/*
 * Drives a contour's commands through the shared hub fixture and checks each one in three places:
 * the command's answer, its entry in the ServerOperations journal (status, finish time, log file),
 * and the files the local agent leaves under the server's home, such as the contour folder's .env,
 * the nginx map, snapshot dumps and operation logs. The constructor empties projects, servers,
 * contours, operations, snapshots and adapter images, so every test starts from an empty store.
 * Contour registers a contour, Born also brings it to life, and Operation reads back the journal
 * entry of one command. Order matters inside a test: birth comes before start or stop, and a
 * snapshot comes before its restore.
 */
using Hub.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>
    /// A contour's life on its server (birth, start, stop, restart, status, service and module updates, snapshots,
    /// restore, clone), typed at the host's dispatch. The server's agent is the local stand-in, whose folder holds the
    /// deploy folder's stand-in: its compose and docker run no container and keep what the contour was asked.
    /// </summary>
    [Collection("hub")]
    public class ContourLifeTests
    {
        // A public key the contour's admin password is encrypted with
        private const string AdminPubKey = """
            -----BEGIN PGP PUBLIC KEY BLOCK-----

            mDMEaxr0GhYJKwYBBAHaRw8BAQdA7ADTXLfuMUEyLsctTTEVLl9mp7RZTEiXoiMG
            GwJc2Em0IkNvbnRvdXIgYWRtaW4gPGFkbWluQGRlbW8uZXhhbXBsZT6IkAQTFggA
            OBYhBPXuswfYuv+e9WZ/+SDXOXwnnAGLBQJrGvQaAhsBBQsJCAcCBhUKCQgLAgQW
            AgMBAh4BAheAAAoJECDXOXwnnAGLRJcA/3ep1tByE82PRr7QEEJRMTJfc7BIPNf6
            FPVdwgwC8WYwAQDzBxhM4/4lLb9MJ6oyNKOjD4tNHGwbMFNPDVX5B09DALg4BGsa
            9BoSCisGAQQBl1UBBQEBB0A9AvkSC92XTXhU58At4/2lHzfb5B9vo4JQ8symgca+
            RQMBCAeIeAQYFggAIBYhBPXuswfYuv+e9WZ/+SDXOXwnnAGLBQJrGvQaAhsMAAoJ
            ECDXOXwnnAGL7q4BAMEO/mmg3WIMQLR5Fl3GH0ZheS9DLunyaCb++N42pU+mAQCJ
            lvak4x7BZ41DlLuikRI33DniaC4sB1rAzzBGhzrABg==
            =rsp6
            -----END PGP PUBLIC KEY BLOCK-----
            """;

        /// <summary>
        /// One fixture shared by every class in the "hub" collection; xUnit runs those classes one
        /// after another, which is what lets the constructor wipe the store without hurting another
        /// test.
        /// </summary>
        private readonly HubFixture _hub;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own eight-hex-character
        /// server name and with it its own agent home on disk.
        /// </summary>
        private readonly string _server = "node-" + Guid.NewGuid().ToString("N")[..8];
        /// <summary>
        /// Set only by Contour, and read later by the snapshot and clone tests, so those tests must
        /// register a contour first.
        /// </summary>
        private long _project;

        public ContourLifeTests(HubFixture hub)
        {
            // A constructor cannot await, so each wipe is run to completion with Wait, in the
            // listed order, and its answer is not checked.
            _hub = hub;
            // Adapter images have no command of their own here and are wiped through the generic
            // CRUD action, which names the model and the action in its JSON body.
            foreach (var clear in new[] { "Projects.DeleteAll", "Servers.DeleteAll", "ServerProjects.DeleteAll", "Contours.DeleteAll", "ServerOperations.DeleteAll", "Snapshots.DeleteAll",
                         "System.CRUD.Models.Action {\"Model\":\"AdapterImage\",\"Action\":\"DeleteAll\"}" })
                _hub.Run(clear).Wait();
        }

        /// <summary>
        /// The cast only holds while the host's engine is built with LocalAgents; any other agents
        /// type throws InvalidCastException here. Home and Local map server paths onto the local
        /// disk.
        /// </summary>
        private LocalAgents Agents => (LocalAgents)_hub.Host.Engine.Agents;

        /// <summary>A contour of project "demo" on the test's server, registered as a user does.</summary>
        private async Task<long> Contour(string name, string mode = "dynamic", string domain = null)
        {
            // Every call adds a project named "demo", and the contour's tag on the server becomes
            // project-name, so registering "web" gives the folder and containers "demo-web".
            _project = (long)(await _hub.Run("Projects.Add {\"Name\":\"demo\"}")).Ok()["Result"]["Id"];
            // The server's id is read from the "Found" field of the Servers.Add answer, not from
            // "Result".
            var serverId = (long)(await _hub.Run("Servers.Add", new { Name = _server, Address = "127.0.0.1" })).Ok()["Found"]["Id"];
            (await _hub.Run("Hub.Servers.Projects.Add", new { ServerId = serverId, ProjectId = _project })).Ok();
            // The branch is sent only in dynamic mode and the app version only in sealed mode. The
            // domain defaults to name plus ".demo.example", so "web" gets "web.demo.example".
            return (long)(await _hub.Run("Hub.Servers.Projects.Contours.Add", new
            {
                ServerId = serverId, ProjectId = _project, Name = name, Domain = domain ?? $"{name}.demo.example", Mode = mode,
                Branch = mode == "dynamic" ? "main" : null, AppVersion = mode == "sealed" ? "1.4.0" : null
            })).Ok()["ContourId"];
        }

        /// <summary>A contour as Contour registers it, born on its server with the module hub.</summary>
        private async Task<long> Born(string name, string domain = null)
        {
            // Born always uses the default dynamic mode and enables the hub module alone, which is
            // why the started contour shows a demo-web-hub container.
            var id = await Contour(name, domain: domain);
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Create", new { ContourId = id, Modules = new[] { "hub" } })).Ok();
            return id;
        }

        /// <summary>A contour's folder on the test's server.</summary>
        private string Folder(string tag) => Path.Combine(Agents.Home(_server), "opt/contours", tag);

        /// <summary>
        /// Matches on both ContourId and Type and reads a single "Model", so callers look up each
        /// type for a contour only where that command has run once or its latest run is the one
        /// they check.
        /// </summary>
        private async Task<JObject> Operation(long contourId, string type) =>
            (JObject)(await _hub.Run("ServerOperations.QueryFilterSingle", new
            {
                Filter = new { Operator = "And", Conditions = new object[] { new { Name = "ContourId", Type = "long", Compare = "Equal", Value = contourId }, new { Name = "Type", Type = "string", Compare = "Equal", Value = type } } }
            })).Ok()["Model"];

        /// <summary>
        /// Reads the contour record's own Status field, such as "creating", "running" or "stopped",
        /// rather than asking the server.
        /// </summary>
        private async Task<string> ContourStatus(long id) => (string)(await _hub.Run("Contours.Get", new { Id = id })).Ok()["Model"]["Status"];

        /// <summary>
        /// A server with no contour: the deploy sync is journaled against the server alone, fails
        /// because the agent cannot run it, and an unknown server id is refused before any script
        /// runs.
        /// </summary>
        [Fact]
        public async Task DeploySyncJournalsItsRunAndFailsOnTheServerWithoutDocker()
        {
            var server = (long)(await _hub.Run("Servers.Add", new { Name = _server, Address = "127.0.0.1" })).Ok()["Found"]["Id"];
            (await _hub.Run("AdapterRepositories.DeleteAll")).Ok();
            (await _hub.Run("AdapterRepositories.Add", new { Name = "deploy", Repo = "https://git.example/deploy.git", MainBranch = "main" })).Ok();

            (await _hub.RunToEnd("Hub.Servers.Deploy.Sync", new { ServerId = server })).IsError("ScriptFailed");

            // A single condition on ServerId is enough here because the sync is the only operation
            // this fresh server has.
            var operation = (JObject)(await _hub.Run("ServerOperations.QueryFilterSingle", new { Filter = new { Name = "ServerId", Type = "long", Compare = "Equal", Value = server } })).Ok()["Model"];
            Assert.Equal("Server.Deploy.Sync", (string)operation["Type"]);
            Assert.Equal("failed", (string)operation["Status"]);
            Assert.NotNull((DateTime?)operation["FinishedAt"]);
            // LogFile holds the path on the server; Local turns it into the file on disk, and the
            // log must name the repository and its main branch as the sync was given them.
            Assert.Contains("https://git.example/deploy.git main", File.ReadAllText(Agents.Local(_server, (string)operation["LogFile"])));
            (await _hub.RunToEnd("Hub.Servers.Deploy.Sync", new { ServerId = server + 1000 })).IsError("ServerNotFound");
        }

        /// <summary>
        /// The contour is registered but never created, so the agent finds no folder for it and
        /// each command fails at its script.
        /// </summary>
        [Fact]
        public async Task BeforeItsBirthEachCommandReachesTheAgentWithItsArgumentsAndEndsOnItsFailure()
        {
            var id = await Contour("web");

            // Each tuple pairs a command with the journal type it writes and its body; the module
            // enable carries its own version so it reaches the agent instead of failing on a
            // missing version.
            foreach (var (command, type, body) in new (string, string, object)[]
                     {
                         ("Hub.Servers.Projects.Contours.Start", "Contour.Start", new { ContourId = id }),
                         ("Hub.Servers.Projects.Contours.Stop", "Contour.Stop", new { ContourId = id }),
                         ("Hub.Servers.Projects.Contours.Restart", "Contour.Restart", new { ContourId = id }),
                         ("Hub.Servers.Projects.Contours.Modules.Enable", "Contour.Modules.Enable", new { ContourId = id, Module = "files", Version = "2.0.0" })
                     })
            {
                (await _hub.RunToEnd(command, body)).IsError("ScriptFailed");
                // Each type is run once in this test, so the single-entry lookup finds exactly
                // that command's operation.
                var operation = await Operation(id, type);
                Assert.Equal("failed", (string)operation["Status"]);
                // The log shows the bash call with the project and contour as its trailing
                // arguments, and the agent's message naming demo-web.
                var log = File.ReadAllText(Agents.Local(_server, (string)operation["LogFile"]));
                Assert.Contains("bash ", log);
                Assert.Contains(" demo web", log);
                Assert.Contains("контура demo-web нет", log);
            }

            // The service update goes to the agent's own command, and ends on its failed answer with the operation closed failed
            (await _hub.Run("Hub.Servers.Projects.Contours.UpdateService", new { ContourId = id, Service = "auth", Version = "1.2.3" })).IsError("StageFailed");
            // The service update goes through Run rather than RunToEnd and fails as StageFailed,
            // yet it still leaves its journal entry closed failed.
            Assert.Equal("failed", (string)(await Operation(id, "Contour.UpdateService"))["Status"]);
            // A snapshot's dump fails too: its operation is closed failed and the snapshot marked failed
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Snapshots.Create", new { ContourId = id, Databases = new[] { "auth" } })).IsError("ScriptFailed");
            Assert.Equal("failed", (string)(await Operation(id, "Snapshot.Create"))["Status"]);
            // The snapshot record is taken from the query answer through
            // AgentProcessesTests.Record; a failed dump leaves it marked failed rather than
            // deleting it.
            Assert.Equal("failed", (string)AgentProcessesTests.Record(await _hub.Run("Snapshots.QueryFilterSingle", new { Filter = new { Name = "ContourId", Type = "long", Compare = "Equal", Value = id } }))["Status"]);
            // With no containers on the server, status answers offline with an empty list, and the
            // failures above leave the contour's own status at "creating".
            var status = (await _hub.Run("Hub.Servers.Projects.Contours.Status", new { ContourId = id })).Ok();
            Assert.False((bool)status["Online"]);
            Assert.Empty(status["Containers"]);
            Assert.Equal("creating", await ContourStatus(id));

            (await _hub.Run("Hub.Servers.Projects.Contours.Start {\"ContourId\":987654}")).IsError("ContourNotFound");

            // The gateway seed journals its step and closes it failed; its log is kept under the name it gives
            (await _hub.Run("Hub.Servers.Projects.Contours.SeedGateway", new { ContourId = id })).IsError("ScriptFailed");
            // The seed's log file name is built from the operation's id, so for an id of 7 the log
            // is gateway_demo-web_7.log under the agent's operations folder.
            var seed = await Operation(id, "Gateway.Seed");
            Assert.Equal("failed", (string)seed["Status"]);
            Assert.Contains("контура demo-web нет", File.ReadAllText(Agents.Local(_server, $"/var/lib/sal-agent/operations/gateway_demo-web_{seed["Id"]}.log")));
        }

        /// <summary>
        /// A born contour is started, stopped and restarted, and each step's LogTail shows the
        /// compose call the agent ran.
        /// </summary>
        [Fact]
        public async Task StartStopAndRestartRunComposeOnTheBornContourAndStatusAnswersWhatWasDone()
        {
            var id = await Born("web");

            var started = (await _hub.Run("Hub.Servers.Projects.Contours.Start", new { ContourId = id })).Ok();
            // Start brings up the dev profile plus the hub module's profile, the only module Born
            // enabled.
            Assert.Contains("dc --profile dev --profile hub up -d", (string)started["LogTail"]);
            Assert.Equal("running", await ContourStatus(id));
            Assert.Equal("succeeded", (string)(await Operation(id, "Contour.Start"))["Status"]);
            var up = (await _hub.Run("Hub.Servers.Projects.Contours.Status", new { ContourId = id })).Ok();
            Assert.True((bool)up["Online"]);
            // Container names join the contour's tag and the module, so the hub module of demo-web
            // runs as demo-web-hub.
            Assert.Equal("running", (string)up["Containers"].Single(c => (string)c["Name"] == "demo-web-hub")["State"]);

            var stopped = (await _hub.Run("Hub.Servers.Projects.Contours.Stop", new { ContourId = id })).Ok();
            // The stop call passes the files profile as well, even though this contour never
            // enabled files.
            Assert.Contains("dc --profile dev --profile files --profile hub stop", (string)stopped["LogTail"]);
            Assert.Equal("stopped", await ContourStatus(id));
            Assert.Equal("succeeded", (string)(await Operation(id, "Contour.Stop"))["Status"]);
            var down = (await _hub.Run("Hub.Servers.Projects.Contours.Status", new { ContourId = id })).Ok();
            Assert.False((bool)down["Online"]);
            // Stopping keeps the same containers in the same order and only turns each one to
            // "exited".
            Assert.Equal(up["Containers"].Select(c => (string)c["Name"]), down["Containers"].Select(c => (string)c["Name"]));
            Assert.All(down["Containers"], c => Assert.Equal("exited", (string)c["State"]));

            (await _hub.Run("Hub.Servers.Projects.Contours.Restart", new { ContourId = id })).Ok();
            Assert.Equal("running", await ContourStatus(id));
            Assert.True((bool)(await _hub.Run("Hub.Servers.Projects.Contours.Status", new { ContourId = id })).Ok()["Online"]);

            // The service update writes its version into the contour's .env under the service name
            // upper-cased plus "_VERSION", so "auth" at 1.2.3 gives AUTH_VERSION=1.2.3.
            var updated = (await _hub.Run("Hub.Servers.Projects.Contours.UpdateService", new { ContourId = id, Service = "auth", Version = "1.2.3" })).Ok();
            Assert.Contains("demo-web: auth 1.2.3", (string)updated["LogTail"]);
            Assert.Contains("AUTH_VERSION=1.2.3", File.ReadAllLines(Path.Combine(Folder("demo-web"), ".env")));
        }

        [Fact]
        public async Task BirthWritesTheContoursFolderBringsUpItsModulesAndRegistersIt()
        {
            // A sealed contour, so its .env comes out in prod mode with CORE_VERSION taken from
            // the AppVersion 1.4.0 that Contour sent.
            var id = await Contour("qa", "sealed");

            // WithHub is set instead of a module list; the profiles the birth writes are checked
            // below.
            var born = (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Create", new { ContourId = id, WithHub = true })).Ok();

            // The log name joins "create", the contour's tag and the operation id, for example
            // create_demo-qa_12 for operation 12.
            Assert.Equal($"create_demo-qa_{(long)born["Result"]["OperationId"]}", (string)born["Result"]["LogName"]);
            Assert.Equal("running", await ContourStatus(id));
            Assert.Equal("succeeded", (string)(await Operation(id, "Contour.Create"))["Status"]);
            var env = File.ReadAllLines(Path.Combine(Folder("demo-qa"), ".env"));
            Assert.Contains("POSTGRES_USER=platform", env);
            Assert.Contains("CONTOUR_MODE=prod", env);
            Assert.Contains("CORE_VERSION=1.4.0", env);
            Assert.Contains("EXTRA_PROFILES=vpn_server,admin_gate,user_gate,hub,files", env);
            // Birth also writes the server's nginx map for the contour, sending the domain with a
            // leading dot to the contour's own nginx container.
            Assert.Equal(".qa.demo.example demo-qa-nginx;\n", File.ReadAllText(Path.Combine(Agents.Home(_server), "opt/server-nginx/contours.d/demo-qa.map")));

            // A birth whose operation is still open is not started twice
            (await _hub.Run("ServerOperations.Add", new { ServerId = 1, ContourId = id, Type = "Contour.Create", Status = "running" })).Ok();
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Create", new { ContourId = id })).IsError("ContourBirthInFlight");
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Create", new { ContourId = 987654 })).IsError("ContourNotFound");
        }

        /// <summary>
        /// The agent keeps each contour database as a SQL file in the contour folder, so a dump and
        /// a restore can be checked by comparing file contents.
        /// </summary>
        [Fact]
        public async Task SnapshotHoldsWhatTheContoursDatabaseRecordedAndRestoreLoadsItOnlyFromAReadySnapshotThatHoldsIt()
        {
            var id = await Born("web");
            // The auth database's file, which the gateway seed writes into and pg_restore
            // overwrites.
            var db = Path.Combine(Folder("demo-web"), "db/auth.sql");
            (await _hub.Run("Hub.Servers.Projects.Contours.SeedGateway", new { ContourId = id })).Ok();
            // The snapshot is taken right after the first seed, so its dump must hold the gateway
            // row and equal the database file at that moment.
            var taken = (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Snapshots.Create", new { ContourId = id, Databases = new[] { "auth" } })).Ok()["Result"];
            var dump = File.ReadAllText(Path.Combine(Folder("demo-web"), "snapshots", (string)taken["SnapshotName"], "auth.dump"));
            Assert.Contains("'platform-gateway'", dump);
            Assert.Equal(File.ReadAllText(db), dump);
            (await _hub.Run("Hub.Servers.Projects.Contours.SeedGateway", new { ContourId = id })).Ok();
            // The server id is needed to register snapshots directly; the second seed just above
            // has changed the database after the snapshot, so a later restore can be seen to undo
            // it.
            var serverId = (long)(await _hub.Run("Contours.Get", new { Id = id })).Ok()["Model"]["ServerId"];
            // Adds a snapshot record with databases app and auth and the given status, without any
            // dump on disk.
            async Task<long> Snapshot(string name, string status) => (long)(await _hub.Run("Snapshots.Add", new
            {
                ServerId = serverId, ProjectId = _project, ContourId = id, Name = name, Databases = new[] { "app", "auth" }, Status = status
            })).Ok()["Result"]["Id"];
            // "creating" is refused as not ready, while "ready" with no folder on disk gets past
            // every check and fails only at the agent's script.
            var creating = await Snapshot("s2", "creating");
            var gone = await Snapshot("gone", "ready");

            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Snapshots.Restore", new { SnapshotId = 987654 })).IsError("SnapshotNotFound");
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Snapshots.Restore", new { SnapshotId = creating })).IsError("SnapshotNotReady");
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Snapshots.Restore", new { SnapshotId = (long)taken["SnapshotId"], Databases = new[] { "crm" } })).IsError("DatabaseNotInSnapshot");
            // A registered snapshot whose folder is not on disk: the hosts are not stopped for it
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Snapshots.Restore", new { SnapshotId = gone })).IsError("ScriptFailed");
            // That failed restore is the only journaled restore so far, since the earlier refusals
            // stop before an operation is opened.
            Assert.Equal("failed", (string)(await Operation(id, "Snapshot.Restore"))["Status"]);

            // The restore loads the snapshot's dump back, so the database file again equals the
            // dump taken before the second seed.
            var restored = (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Snapshots.Restore", new { SnapshotId = (long)taken["SnapshotId"] })).Ok();
            Assert.Equal(dump, File.ReadAllText(db));
            // The log name joins "restore", the contour's tag and the operation id from the
            // result.
            var log = File.ReadAllText(Agents.Local(_server, $"/var/lib/sal-agent/operations/restore_demo-web_{(long)restored["Result"]["OperationId"]}.log"));
            // Each database is restored with pg_restore run inside the contour's postgres
            // container, dropping existing objects before loading.
            Assert.Contains("docker exec -i demo-web-postgres pg_restore --clean --if-exists -U platform -d auth", log);
        }

        [Fact]
        public async Task ModuleIsEnabledAtTheVersionGivenOrTheRegistryImagesCurrentOne()
        {
            // "vpn" is not a known module, and "files" without a version fails while no registry
            // image gives one.
            var id = await Born("web");

            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Modules.Enable", new { ContourId = id, Module = "vpn" })).IsError("ModuleUnknown");
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Modules.Enable", new { ContourId = id, Module = "files" })).IsError("ModuleVersionMissing");

            (await _hub.Run("System.CRUD.Models.Action", new { Model = "AdapterImage", Action = "Add", Data = new { Name = "files", Project = "hub", Repositories = new[] { "files" }, CurrentVersion = "2.1.0" } })).Ok();
            // After a "files" image with current version 2.1.0 is registered, the same request
            // without a version takes that version.
            var enabled = (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Modules.Enable", new { ContourId = id, Module = "files" })).Ok();

            Assert.Equal("2.1.0", (string)enabled["Result"]["Version"]);
            // The result's LogName is the log file's base name under the agent's operations
            // folder.
            var log = File.ReadAllText(Agents.Local(_server, $"/var/lib/sal-agent/operations/{(string)enabled["Result"]["LogName"]}.log"));
            Assert.Contains("demo-web: files 2.1.0", log);
            var env = File.ReadAllLines(Path.Combine(Folder("demo-web"), ".env"));
            // The enabled module's profile is appended after hub in EXTRA_PROFILES, and its
            // version is written as FILES_VERSION.
            Assert.Contains("EXTRA_PROFILES=hub,files", env);
            Assert.Contains("FILES_VERSION=2.1.0", env);
        }

        [Fact]
        public async Task CloneOfAContourIsBornOnItsServerWithItsEnvironmentCertificatesAndSnapshotData()
        {
            // Five levels: the clone's own certificate is not issued (DNS-01 takes four), the source's serves it
            var id = await Born("web", "web.demo.hub.example");

            // Data "fresh" has the clone filled from a new snapshot of the source, and the admin
            // key encrypts the clone's admin password into the returned blob.
            var cloned = (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Clone", new { SourceContourId = id, Name = "c1", Data = "fresh", AdminPubKey })).Ok()["Result"];

            Assert.False(string.IsNullOrEmpty((string)cloned["SnapshotName"]));
            Assert.False(string.IsNullOrEmpty((string)cloned["AdminPasswordBlob"]));
            var clone = (JObject)(await _hub.Run("Contours.Get", new { Id = (long)cloned["ContourId"] })).Ok()["Model"];
            // The clone's domain puts its name in front of the source's domain, so "c1" and
            // web.demo.hub.example give c1.web.demo.hub.example.
            Assert.Equal("c1.web.demo.hub.example", (string)clone["Domain"]);
            Assert.Equal("running", (string)clone["Status"]);
            // The clone's operation is journaled under the source contour's id, not the clone's.
            Assert.Equal("succeeded", (string)(await Operation(id, "Contour.Clone"))["Status"]);
            // The clone's certificate chain is a copy of the source's, and its .env carries the
            // source's database user.
            Assert.Equal(File.ReadAllText(Path.Combine(Folder("demo-web"), "certs/fullchain.pem")), File.ReadAllText(Path.Combine(Folder("demo-c1"), "certs/fullchain.pem")));
            Assert.Contains("POSTGRES_USER=platform", File.ReadAllLines(Path.Combine(Folder("demo-c1"), ".env")));
            // Here OperationId sits at the top level of the result, and the log name joins
            // "clone", the clone's tag and that id.
            var log = File.ReadAllText(Agents.Local(_server, $"/var/lib/sal-agent/operations/clone_demo-c1_{(long)cloned["OperationId"]}.log"));
            Assert.Contains("docker exec -i demo-c1-postgres pg_restore --clean --if-exists -U platform -d app", log);

            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Clone", new { SourceContourId = id, Name = "c1", Data = "none", AdminPubKey })).IsError("ContourAlreadyExists");
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Clone", new { SourceContourId = 987654, Name = "c2", Data = "none", AdminPubKey })).IsError("ContourNotFound");
            // A clone of a contour not yet born fails at the source's snapshot and closes its journal entry failed
            var unborn = (long)(await _hub.Run("Hub.Servers.Projects.Contours.Add", new { ServerId = (long)clone["ServerId"], ProjectId = _project, Name = "raw", Domain = "raw.demo.example", Mode = "dynamic", Branch = "main" })).Ok()["ContourId"];
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Clone", new { SourceContourId = unborn, Name = "c3", Data = "fresh", AdminPubKey })).IsError("ScriptFailed");
            // The failed clone's journal entry is found under the unborn source's id, closed
            // failed.
            Assert.Equal("failed", (string)(await Operation(unborn, "Contour.Clone"))["Status"]);
        }
    }
}
