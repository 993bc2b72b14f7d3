using Hub.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>
    /// A contour's life on its server (birth, start, stop, restart, status, service and module updates, restore),
    /// typed at the host's dispatch. The server's agent is the local stand-in: on a server without the deploy
    /// template every script fails here, and the process takes its own error path; on a server whose agent
    /// folder holds a small deploy template (its lib.sh, with dc and docker echoing) the success path runs.
    /// </summary>
    [Collection("hub")]
    public class ContourLifeTests
    {
        // The deploy template's helpers, as the processes' scripts call them; compose and docker only echo
        internal const string LibSh = """
            resolve_contour() { PROJECT="$1"; CONTOUR="$2"; TAG="$1-$2"; DIR="$HOME/opt/contours/$TAG"; }
            require_contour() { [ -d "$DIR" ] || die "контура $TAG нет"; }
            load_env() { set -a; . "$DIR/.env"; set +a; }
            say() { echo "$*"; }
            die() { echo "$*" >&2; exit 1; }
            dc() { echo "dc $*"; }
            docker() {
                case "$1" in
                    ps) echo '{"Names":"'"$TAG"'-postgres","Image":"postgres:15","State":"running","Status":"Up 1 minute"}' ;;
                    *) echo "docker $*" ;;
                esac
            }
            CONTOUR_ENV_TEMPLATE="$HOME/deploy/templates/contour.env"
            """;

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

        private readonly HubFixture _hub;
        private long _project;

        public ContourLifeTests(HubFixture hub)
        {
            _hub = hub;
            foreach (var clear in new[] { "Projects.DeleteAll", "Servers.DeleteAll", "ServerProjects.DeleteAll", "Contours.DeleteAll", "ServerOperations.DeleteAll", "Snapshots.DeleteAll",
                         "System.CRUD.Models.Action {\"Model\":\"AdapterImage\",\"Action\":\"DeleteAll\"}" })
                _hub.Run(clear).Wait();
        }

        private LocalAgents Agents => (LocalAgents)_hub.Host.Engine.Agents;

        /// <summary>A contour of project "demo" on a server of the name given, registered as a user does.</summary>
        private async Task<long> Contour(string server, string name, string mode = "dynamic", string domain = null)
        {
            _project = (long)(await _hub.Run("Projects.Add {\"Name\":\"demo\"}")).Ok()["Result"]["Id"];
            var serverId = (long)(await _hub.Run("Servers.Add", new { Name = server, Address = "127.0.0.1" })).Ok()["Found"]["Id"];
            (await _hub.Run("Hub.Servers.Projects.Add", new { ServerId = serverId, ProjectId = _project })).Ok();
            return (long)(await _hub.Run("Hub.Servers.Projects.Contours.Add", new
            {
                ServerId = serverId, ProjectId = _project, Name = name, Domain = domain ?? $"{name}.demo.example", Mode = mode,
                Branch = mode == "dynamic" ? "main" : null, AppVersion = mode == "sealed" ? "1.4.0" : null
            })).Ok()["ContourId"];
        }

        /// <summary>The deploy template in a server's agent folder, and the contour folders it resolves.</summary>
        private string Template(string server)
        {
            var home = Agents.Home(server);
            Directory.CreateDirectory(Path.Combine(home, "deploy/scripts"));
            Directory.CreateDirectory(Path.Combine(home, "deploy/templates"));
            File.WriteAllText(Path.Combine(home, "deploy/scripts/lib.sh"), LibSh + "\n");
            var update = Path.Combine(home, "deploy/scripts/update-service.sh");
            File.WriteAllText(update, "echo \"update-service $*\"\n");
            File.SetUnixFileMode(update, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.WriteAllText(Path.Combine(home, "deploy/templates/contour.env"), "POSTGRES_USER=platform\n");
            return home;
        }

        private async Task<JObject> Operation(long contourId, string type) =>
            (JObject)(await _hub.Run("ServerOperations.QueryFilterSingle", new
            {
                Filter = new { Operator = "And", Conditions = new object[] { new { Name = "ContourId", Type = "long", Compare = "Equal", Value = contourId }, new { Name = "Type", Type = "string", Compare = "Equal", Value = type } } }
            })).Ok()["Model"];

        private async Task<string> ContourStatus(long id) => (string)(await _hub.Run("Contours.Get", new { Id = id })).Ok()["Model"]["Status"];

        [Fact]
        public async Task DeploySyncJournalsItsRunAndFailsOnTheServerWithoutDocker()
        {
            var server = (long)(await _hub.Run("Servers.Add", new { Name = "sync", Address = "127.0.0.1" })).Ok()["Found"]["Id"];
            (await _hub.Run("AdapterRepositories.DeleteAll")).Ok();
            (await _hub.Run("AdapterRepositories.Add", new { Name = "deploy", Repo = "https://git.example/deploy.git", MainBranch = "main" })).Ok();

            (await _hub.RunToEnd("Hub.Servers.Deploy.Sync", new { ServerId = server })).IsError("ScriptFailed");

            var operation = (JObject)(await _hub.Run("ServerOperations.QueryFilterSingle", new { Filter = new { Name = "ServerId", Type = "long", Compare = "Equal", Value = server } })).Ok()["Model"];
            Assert.Equal("Server.Deploy.Sync", (string)operation["Type"]);
            Assert.Contains("https://git.example/deploy.git main", File.ReadAllText(Agents.Local("sync", (string)operation["LogFile"])));
            (await _hub.RunToEnd("Hub.Servers.Deploy.Sync", new { ServerId = server + 1000 })).IsError("ServerNotFound");
        }

        [Fact]
        public async Task WithoutTheDeployTemplateEachCommandReachesTheAgentWithItsArgumentsAndEndsOnItsFailure()
        {
            var id = await Contour("bare", "web");

            foreach (var (command, type, body) in new (string, string, object)[]
                     {
                         ("Hub.Servers.Projects.Contours.Start", "Contour.Start", new { ContourId = id }),
                         ("Hub.Servers.Projects.Contours.Stop", "Contour.Stop", new { ContourId = id }),
                         ("Hub.Servers.Projects.Contours.Restart", "Contour.Restart", new { ContourId = id }),
                         ("Hub.Servers.Projects.Contours.Create", "Contour.Create", new { ContourId = id }),
                         ("Hub.Servers.Projects.Contours.Modules.Enable", "Contour.Modules.Enable", new { ContourId = id, Module = "files", Version = "2.0.0" })
                     })
            {
                (await _hub.RunToEnd(command, body)).IsError("ScriptFailed");
                var operation = await Operation(id, type);
                Assert.Equal("failed", (string)operation["Status"]);
                var log = File.ReadAllText(Agents.Local("bare", (string)operation["LogFile"]));
                Assert.Contains("bash ", log);
                Assert.Contains(" demo web", log);
                Assert.Contains("lib.sh: No such file or directory", log);
            }

            // The service update goes to the agent's own command, and ends on its failed answer with the operation open
            (await _hub.Run("Hub.Servers.Projects.Contours.UpdateService", new { ContourId = id, Service = "auth", Version = "1.2.3" })).IsError("StageFailed");
            Assert.Equal("running", (string)(await Operation(id, "Contour.UpdateService"))["Status"]);
            (await _hub.Run("Hub.Servers.Projects.Contours.Status", new { ContourId = id })).IsError("ScriptFailed");
            Assert.Equal("creating", await ContourStatus(id));

            (await _hub.Run("Hub.Servers.Projects.Contours.Start {\"ContourId\":987654}")).IsError("ContourNotFound");

            // The gateway seed journals its step and closes it failed; its log is kept under the name it gives
            (await _hub.Run("Hub.Servers.Projects.Contours.SeedGateway", new { ContourId = id })).IsError("ScriptFailed");
            var seed = await Operation(id, "Gateway.Seed");
            Assert.Equal("failed", (string)seed["Status"]);
            Assert.Contains("lib.sh: No such file or directory", File.ReadAllText(Agents.Local("bare", $"/var/lib/sal-agent/operations/gateway_demo-web_{seed["Id"]}.log")));
        }

        [Fact]
        public async Task StartStopAndStatusRunComposeAndDockerOnTheContourAndKeepItsStatus()
        {
            var home = Template("node");
            var id = await Contour("node", "web");
            Directory.CreateDirectory(Path.Combine(home, "opt/contours/demo-web"));
            File.WriteAllText(Path.Combine(home, "opt/contours/demo-web/.env"), "EXTRA_PROFILES=hub\n");

            var started = (await _hub.Run("Hub.Servers.Projects.Contours.Start", new { ContourId = id })).Ok();
            Assert.Contains("dc --profile dev --profile hub up -d", (string)started["LogTail"]);
            Assert.Equal("running", await ContourStatus(id));
            Assert.Equal("succeeded", (string)(await Operation(id, "Contour.Start"))["Status"]);

            var stopped = (await _hub.Run("Hub.Servers.Projects.Contours.Stop", new { ContourId = id })).Ok();
            Assert.Contains("dc --profile dev --profile files --profile hub stop", (string)stopped["LogTail"]);
            Assert.Equal("stopped", await ContourStatus(id));

            var status = (await _hub.Run("Hub.Servers.Projects.Contours.Status", new { ContourId = id })).Ok();
            Assert.True((bool)status["Online"]);
            Assert.Equal("demo-web-postgres", (string)status["Containers"].Single()["Name"]);

            var updated = (await _hub.Run("Hub.Servers.Projects.Contours.UpdateService", new { ContourId = id, Service = "auth", Version = "1.2.3" })).Ok();
            Assert.Contains("update-service demo web auth 1.2.3", (string)updated["LogTail"]);
        }

        [Fact]
        public async Task BirthWritesTheContoursFolderBringsUpItsModulesAndRegistersIt()
        {
            var home = Template("node");
            var id = await Contour("node", "qa", "sealed");

            var born = (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Create", new { ContourId = id, WithHub = true })).Ok();

            Assert.Equal($"create_demo-qa_{(long)born["Result"]["OperationId"]}", (string)born["Result"]["LogName"]);
            Assert.Equal("running", await ContourStatus(id));
            Assert.Equal("succeeded", (string)(await Operation(id, "Contour.Create"))["Status"]);
            var env = File.ReadAllLines(Path.Combine(home, "opt/contours/demo-qa/.env"));
            Assert.Contains("POSTGRES_USER=platform", env);
            Assert.Contains("CONTOUR_MODE=prod", env);
            Assert.Contains("CORE_VERSION=1.4.0", env);
            Assert.Contains("EXTRA_PROFILES=vpn_server,admin_gate,user_gate,hub,files", env);
            Assert.Equal(".qa.demo.example demo-qa-nginx;\n", File.ReadAllText(Path.Combine(home, "opt/server-nginx/contours.d/demo-qa.map")));

            // A birth whose operation is still open is not started twice
            (await _hub.Run("ServerOperations.Add", new { ServerId = 1, ContourId = id, Type = "Contour.Create", Status = "running" })).Ok();
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Create", new { ContourId = id })).IsError("ContourBirthInFlight");
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Create", new { ContourId = 987654 })).IsError("ContourNotFound");
        }

        [Fact]
        public async Task RestoreLoadsTheSnapshotsDatabasesOnlyFromAReadySnapshotThatHoldsThem()
        {
            var home = Template("node");
            var id = await Contour("node", "web");
            var contour = (JObject)(await _hub.Run("Contours.Get", new { Id = id })).Ok()["Model"];
            Directory.CreateDirectory(Path.Combine(home, "opt/contours/demo-web/snapshots/s1"));
            File.WriteAllText(Path.Combine(home, "opt/contours/demo-web/.env"), "POSTGRES_USER=platform\n");
            File.WriteAllText(Path.Combine(home, "opt/contours/demo-web/snapshots/s1/app.dump"), "dump");
            async Task<long> Snapshot(string name, string status) => (long)(await _hub.Run("Snapshots.Add", new
            {
                ServerId = (long)contour["ServerId"], ProjectId = _project, ContourId = id, Name = name, Databases = new[] { "app", "auth" }, Status = status
            })).Ok()["Result"]["Id"];
            var ready = await Snapshot("s1", "ready");
            var creating = await Snapshot("s2", "creating");

            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Snapshots.Restore", new { SnapshotId = 987654 })).IsError("SnapshotNotFound");
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Snapshots.Restore", new { SnapshotId = creating })).IsError("SnapshotNotReady");
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Snapshots.Restore", new { SnapshotId = ready, Databases = new[] { "crm" } })).IsError("DatabaseNotInSnapshot");
            // All the snapshot's databases: the dump of auth is missing on disk, and the hosts are not stopped for it
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Snapshots.Restore", new { SnapshotId = ready })).IsError("ScriptFailed");
            Assert.Equal("failed", (string)(await Operation(id, "Snapshot.Restore"))["Status"]);

            var restored = (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Snapshots.Restore", new { SnapshotId = ready, Databases = new[] { "app" } })).Ok();
            Assert.Equal(ready, (long)restored["Result"]["SnapshotId"]);
            var log = File.ReadAllText(Agents.Local("node", $"/var/lib/sal-agent/operations/restore_demo-web_{(long)restored["Result"]["OperationId"]}.log"));
            Assert.Contains("docker exec -i demo-web-postgres pg_restore --clean --if-exists -U platform -d app", log);
        }

        [Fact]
        public async Task ModuleIsEnabledAtTheVersionGivenOrTheRegistryImagesCurrentOne()
        {
            var home = Template("node");
            var id = await Contour("node", "web");
            Directory.CreateDirectory(Path.Combine(home, "opt/contours/demo-web"));
            File.WriteAllText(Path.Combine(home, "opt/contours/demo-web/.env"), "EXTRA_PROFILES=hub\n");

            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Modules.Enable", new { ContourId = id, Module = "vpn" })).IsError("ModuleUnknown");
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Modules.Enable", new { ContourId = id, Module = "files" })).IsError("ModuleVersionMissing");

            (await _hub.Run("System.CRUD.Models.Action", new { Model = "AdapterImage", Action = "Add", Data = new { Name = "files", Project = "hub", Repositories = new[] { "files" }, CurrentVersion = "2.1.0" } })).Ok();
            var enabled = (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Modules.Enable", new { ContourId = id, Module = "files" })).Ok();

            Assert.Equal("2.1.0", (string)enabled["Result"]["Version"]);
            var log = File.ReadAllText(Agents.Local("node", $"/var/lib/sal-agent/operations/{(string)enabled["Result"]["LogName"]}.log"));
            Assert.Contains("update-service demo web files 2.1.0", log);
            Assert.Contains("EXTRA_PROFILES=hub,files", File.ReadAllLines(Path.Combine(home, "opt/contours/demo-web/.env")));
        }

        [Fact]
        public async Task CloneOfAContourIsBornOnItsServerWithItsEnvironmentCertificatesAndSnapshotData()
        {
            var home = Template("node");
            // Five levels: the clone's own certificate is not issued (DNS-01 takes four), the source's serves it
            var id = await Contour("node", "web", domain: "web.demo.hub.example");
            var source = Path.Combine(home, "opt/contours/demo-web");
            Directory.CreateDirectory(Path.Combine(source, "certs"));
            Directory.CreateDirectory(Path.Combine(source, "snapshots/s1"));
            File.WriteAllText(Path.Combine(source, ".env"), "POSTGRES_USER=platform\nEXTRA_PROFILES=hub\n");
            File.WriteAllText(Path.Combine(source, "certs/fullchain.pem"), "chain");
            File.WriteAllText(Path.Combine(source, "certs/privkey.pem"), "key");
            File.WriteAllText(Path.Combine(source, "snapshots/s1/app.dump"), "dump");
            var serverId = (long)(await _hub.Run("Contours.Get", new { Id = id })).Ok()["Model"]["ServerId"];
            (await _hub.Run("Snapshots.Add", new { ServerId = serverId, ProjectId = _project, ContourId = id, Name = "s1", Databases = new[] { "app" }, Status = "ready" })).Ok();

            var cloned = (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Clone", new { SourceContourId = id, Name = "c1", Data = "snapshot", AdminPubKey })).Ok()["Result"];

            Assert.Equal("s1", (string)cloned["SnapshotName"]);
            Assert.False(string.IsNullOrEmpty((string)cloned["AdminPasswordBlob"]));
            var clone = (JObject)(await _hub.Run("Contours.Get", new { Id = (long)cloned["ContourId"] })).Ok()["Model"];
            Assert.Equal("c1.web.demo.hub.example", (string)clone["Domain"]);
            Assert.Equal("running", (string)clone["Status"]);
            Assert.Equal("succeeded", (string)(await Operation(id, "Contour.Clone"))["Status"]);
            Assert.Equal("chain", File.ReadAllText(Path.Combine(home, "opt/contours/demo-c1/certs/fullchain.pem")));
            Assert.Contains("POSTGRES_USER=platform", File.ReadAllLines(Path.Combine(home, "opt/contours/demo-c1/.env")));
            var log = File.ReadAllText(Agents.Local("node", $"/var/lib/sal-agent/operations/clone_demo-c1_{(long)cloned["OperationId"]}.log"));
            Assert.Contains("docker exec -i demo-c1-postgres pg_restore --clean --if-exists -U platform -d app", log);

            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Clone", new { SourceContourId = id, Name = "c1", Data = "none", AdminPubKey })).IsError("ContourAlreadyExists");
            (await _hub.RunToEnd("Hub.Servers.Projects.Contours.Clone", new { SourceContourId = 987654, Name = "c2", Data = "none", AdminPubKey })).IsError("ContourNotFound");
        }
    }
}
