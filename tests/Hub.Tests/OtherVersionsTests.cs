/*
 * Drives artifact, contour and WFM commands and processes through the host's dispatch, with the
 * artifacts table seeded by direct SQL. Commands go through HubFixture.Run, while processes go
 * through Start. Start sends ELTATIX.Start with RunToEnd, which waits for the engine to report the
 * run's end. Several tests overwrite the artifacts table or the front handlers, and undo
 * permissions they granted, because the collection shares one database. Artifacts are keyed by
 * Project, Category and TypeName, and answers name them as slash-joined paths such as
 * "W7/ENUM/Kept".
 */
using System.Text;
using Autofac;
using Hub.Host;
using Hub.Services;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The commands and processes served only by the other versions: the SAL.API front handlers of artifacts and
    /// the contour, and the WFM processes, typed at the host's dispatch.</summary>
    [Collection("hub")]
    public class OtherVersionsTests
    {
        /// <summary>
        /// Shared across the collection; tests here reset only the tables they depend on.
        /// </summary>
        private readonly HubFixture _hub;

        public OtherVersionsTests(HubFixture hub) => _hub = hub;

        /// <summary>
        /// Every artifact these tests touch lives under project "W7", so a key differs only in
        /// category and type name.
        /// </summary>
        private static object Key(string category, string name) => new { Project = "W7", Category = category, TypeName = name };

        /// <summary>
        /// Replaces the whole artifacts table with the given rows. The values text is spliced into
        /// the SQL and must list its ten columns in the order of the INSERT.
        /// </summary>
        private async Task Artifacts(string values)
        {
            // Opens a separate connection from the host's database setting; await using closes it
            // when the method returns.
            await using var db = new NpgsqlConnection(_hub.Host.Settings.Database);
            await db.OpenAsync();
            // The DELETE and the INSERT run as one command text, so no earlier artifact rows
            // survive a call.
            await new NpgsqlCommand("DELETE FROM artifacts; INSERT INTO artifacts (type_name, project, category, branch, origin, source_code, layer, modify_timestamp, compile_errors, source_data) VALUES " + values, db).ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Seeds two PROCESS rows whose type names are the process names with the dots removed, for
        /// example "System.WFM.StartKeys.Cleanup" becomes "SystemWFMStartKeysCleanup". The first
        /// row is origin git in layer system; the second is a draft in layer hub.
        /// </summary>
        private Task ProcessArtifacts() => Artifacts(
            "('SystemWFMStartKeysCleanup', 'WFM', 'PROCESS', 'main', 'git', 'x', 'system', now(), null, null), " +
            "('SystemSendEmail', 'WFM', 'PROCESS', 'main', 'draft', 'x', 'hub', now(), null, null)");

        /// <summary>
        /// Starts a process by name and returns its end; the ProcessEnds helpers serialise the init
        /// object as InitObject.
        /// </summary>
        private Task<JObject> Start(string process, object initObject) => _hub.RunToEnd("ELTATIX.Start", new { Process = process, InitObject = initObject });

        [Fact]
        public async Task ArtifactIsValidatedUpsertedAndItsDependentsRecompiled()
        {
            // The payload's Name "Baz" differs from the key's TypeName "W7Bar", so validation
            // answers with Success false rather than an error.
            var refused = (await _hub.Run("System.Artifact.Validate", new { Key = Key("MODEL", "W7Bar"), Payload = new { Name = "Baz" } })).Ok();
            Assert.False((bool)refused["Success"]);
            (await _hub.Run("System.Artifact.Upsert", new { Key = Key("MODEL", "W7Bar"), Payload = new { Name = "W7Bar" } })).Ok();
            (await _hub.Run("System.Artifact.Upsert", new { Key = Key("MODEL", "W7Foo"), Payload = new { Name = "W7Foo", Owner = new { BarType = "W7Bar" } } })).Ok();

            // W7Foo refers to W7Bar through Owner.BarType, so changing W7Bar reports impact (Item1
            // true) and lists W7Foo as its one dependent (Item6).
            var impact = (await _hub.Run("System.Artifact.Impact", new { Key = Key("MODEL", "W7Bar"), Payload = new { Name = "W7Bar", Size = 1 } })).Ok();
            Assert.True((bool)impact["Item1"]);
            Assert.Equal("W7Foo", (string)impact["Item6"].Single()["TypeName"]);

            // With RebuildDependents, the dependents found above are recompiled and reported as
            // "Project/TypeName".
            var upserted = (await _hub.Run("System.Artifact.Upsert", new { Key = Key("MODEL", "W7Bar"), Payload = new { Name = "W7Bar", Size = 1 }, RebuildDependents = true })).Ok();
            Assert.Equal(new[] { "W7/W7Foo" }, upserted["Rebuilt"].Select(r => (string)r));
        }

        [Fact]
        public async Task DraftIsCommittedOrDroppedAndACommittedArtifactDeletedOnce()
        {
            (await _hub.Run("System.Artifact.Upsert", new { Key = Key("ENUM", "Kept"), Payload = new { Name = "Kept" } })).Ok();
            (await _hub.Run("System.Artifact.Upsert", new { Key = Key("ENUM", "Dropped"), Payload = new { Name = "Dropped" } })).Ok();

            // Only the key named in Keys is committed, reported as "Project/Category/TypeName".
            // The "Dropped" draft stays uncommitted and can be removed by DeleteDraft.
            var commit = (await _hub.Run("System.Contour.Commit", new { Keys = new[] { Key("ENUM", "Kept") }, Message = "w7" })).Ok();
            Assert.Equal(new[] { "W7/ENUM/Kept" }, commit["Committed"].Select(c => (string)c));
            Assert.True((bool)(await _hub.Run("System.Artifact.DeleteDraft", new { Key = Key("ENUM", "Dropped") })).Ok()["Deleted"]);
            Assert.False((bool)(await _hub.Run("Dynamic.Artifact.Get", new { Key = Key("ENUM", "Dropped") })).Ok()["Found"]);

            // Deleting the committed artifact reports its origin "git"; the second delete finds
            // nothing and fails with ArtifactNotFound.
            Assert.Equal("git", (string)(await _hub.Run("System.Artifact.Delete", new { Key = Key("ENUM", "Kept") })).Ok()["Origin"]);
            (await _hub.Run("System.Artifact.Delete", new { Key = Key("ENUM", "Kept") })).IsError("ArtifactNotFound");
        }

        [Fact]
        public async Task LoadedBranchIsKeptAsTheContoursLastSync()
        {
            (await _hub.Run("System.Contour.LoadBranch", new { Branch = "w7-first", Force = true })).Ok();
            // Force is set on both loads; the answer echoes the branch just loaded.
            Assert.Equal("w7-second", (string)(await _hub.Run("System.Contour.LoadBranch", new { Branch = "w7-second", Force = true })).Ok()["Branch"]);

            // LastSync is an environment value holding JSON text, so its Value is parsed again to
            // read Branch. It is expected to name the second of the two branches loaded.
            var env = (await _hub.Run("EnvironmentValues.QueryFilter", new { Filter = new { Operator = "And", Conditions = new[] { new { Name = "Name", Type = "string", Compare = "Equal", Value = "LastSync" } } } })).Ok();
            Assert.Equal("w7-second", (string)JObject.Parse((string)env["Models"].Single()["Value"])["Branch"]);
        }

        [Fact]
        public async Task ArtifactStatesAreGroupedByProjectWithTheirFrontMethods()
        {
            // Seeds two ELTATIX rows, one of which carries compile_errors, and one FRONT row under
            // project FPH. The FRONT row's source_data points at process "System.W7.Job".
            await Artifacts("('SystemW7Job', 'ELTATIX', 'PROCESS', 'main', 'git', 'x', 'system', now(), null, null), " +
                            "('ModelW7', 'ELTATIX', 'MODEL', 'main', 'draft', 'x', 'hub', now(), '[\"bad\"]', null), " +
                            "('W7Front', 'FPH', 'FRONT', 'main', 'git', 'x', 'system', now(), null, '{\"ProcessName\":\"System.W7.Job\",\"Method\":\"System.W7.Job\"}')");

            // Count is 2 because the FRONT row belongs to FPH, not ELTATIX. ModelW7 shows as
            // "broken" because its compile_errors is not null. SystemW7Job lists the front method
            // whose ProcessName matches it.
            var project = (await _hub.Run("System.Artifacts.GetStates", new { Project = "ELTATIX" })).Ok()["Projects"].Single();
            Assert.Equal(2, (int)project["Count"]);
            Assert.Equal("broken", (string)project["Items"].Single(i => (string)i["Name"] == "ModelW7")["Status"]);
            Assert.Equal("System.W7.Job", (string)project["Items"].Single(i => (string)i["Name"] == "SystemW7Job")["Fph"].Single());
        }

        [Fact]
        public async Task ApiMethodIsPublishedWithItsPermissionInTheCatalogAndRoles()
        {
            // The SystemWFMStartKeysCleanup row must exist before Upsert can find the process it
            // publishes.
            await ProcessArtifacts();
            var catalog = new { Project = "AUTH", Category = "CATALOG", TypeName = "W7" };
            var ops = new { Project = "AUTH", Category = "ROLE", TypeName = "w7ops" };
            // The same grant is given before publishing and taken back at the end, so role w7ops
            // holds "Hub.W7" only during this test.
            var grant = new { Roles = new[] { new { RoleId = "w7ops" } }, Permission = new { PermissionId = "Hub.W7" } };
            (await _hub.Run("System.Artifact.Upsert", new { Key = catalog, Payload = new { Layer = "system", Permissions = new object[0] } })).Ok();
            (await _hub.Run("System.Artifact.Upsert", new { Key = ops, Payload = new { Layer = "system", Allow = new object[0] } })).Ok();
            (await Start("System.WFM.API.Common.AddPermissionToRoles", grant)).Ok();

            // The front handler's command fields are taken from the process, whose first input is
            // OlderThanHours. Publishing also writes drafts of both the catalog and the role, in
            // the order shown.
            var published = (await _hub.Run("System.WFM.API.Upsert", new { MethodName = "System.WFM.StartKeys.Cleanup", HandlerType = "Execute", Catalog = "W7", Roles = new[] { "w7ops" } })).Ok();
            Assert.Equal("OlderThanHours", (string)published["FrontHandler"]["CommandDto"][0]["Name"]);
            Assert.Equal(new[] { "AUTH/CATALOG/W7", "AUTH/ROLE/w7ops" }, published["Drafts"].Select(d => (string)d));
            // The role's draft now lists the published method in its Allow array.
            var role = (await _hub.Run("Dynamic.Artifact.Get", new { Key = ops })).Ok();
            Assert.Contains("System.WFM.StartKeys.Cleanup", role["SourceData"]["Allow"].Select(a => (string)a));

            (await _hub.Run("System.WFM.API.Upsert", new { MethodName = "System.W7.Nowhere" })).IsError("ProcessNotFound");
            // The contour's permissions as they were: other jobs audit them
            (await _hub.Run("System.Artifact.DeleteDraft", new { Key = catalog })).Ok();
            (await _hub.Run("System.Artifact.DeleteDraft", new { Key = ops })).Ok();
            (await Start("System.WFM.API.Common.RemovePermissionToRoles", grant)).Ok();
        }

        [Fact]
        public async Task ProcessLayerIsReadFromItsArtifactRow()
        {
            await ProcessArtifacts();

            // The lookup goes from process name to type name and reads the seeded row, whose layer
            // is "system". For example, "System.WFM.StartKeys.Cleanup" reads row
            // SystemWFMStartKeysCleanup.
            Assert.Equal("system", (string)(await Start("System.WFM.Process.GetLayer", new { ProcessName = "System.WFM.StartKeys.Cleanup" })).Ok()["Result"]["Layer"]);
            // The System.Common variant returns the row's origin too; "System.SendEmail" maps to
            // the draft row SystemSendEmail.
            Assert.Equal("draft", (string)(await Start("System.Common.WFM.Process.GetLayer", new { ProcessName = "System.SendEmail" })).Ok()["Result"]["Origin"]);
            (await Start("System.WFM.Process.GetLayer", new { ProcessName = "System.W7.Nowhere" })).IsError("ProcessNotFound");
        }

        [Fact]
        public async Task EventSubscriptionsAreAddedUpdatedAndRemoved()
        {
            await ProcessArtifacts();
            // Builds one subscription of System.SendEmail on the event, with an optional Filter
            // and fixed save flags.
            object Subscription(object filter) => new { ProcessName = "System.SendEmail", Filter = filter, SaveCompleted = true, SaveManual = false };

            // The first upsert creates a draft named "EPH/EVENT/<event>.<process>". The answer's
            // lists use lower-case keys (drafts, updated, removed).
            var added = (await _hub.Run("System.WFM.EventSubscription.Upsert", new { Event = "W7.Created", Subscriptions = new[] { Subscription(null) } })).Ok();
            Assert.Equal("EPH/EVENT/W7.Created.System.SendEmail", (string)added["drafts"].Single());
            // The same process with a new Filter counts as updated, and an empty Subscriptions
            // list then removes it. Listing one process twice in one call is refused with
            // DuplicateSubscription.
            var updated = (await _hub.Run("System.WFM.EventSubscription.Upsert", new { Event = "W7.Created", Subscriptions = new[] { Subscription(new { Sum = 1 }) } })).Ok();
            Assert.Equal("System.SendEmail", (string)updated["updated"].Single());
            var removed = (await _hub.Run("System.WFM.EventSubscription.Upsert", new { Event = "W7.Created", Subscriptions = new object[0] })).Ok();
            Assert.Equal("System.SendEmail", (string)removed["removed"].Single());

            (await _hub.Run("System.WFM.EventSubscription.Upsert", new { Event = "W7.Created", Subscriptions = new[] { Subscription(null), Subscription(null) } })).IsError("DuplicateSubscription");
        }

        [Fact]
        public async Task ProcessTreeMarksTheProcessesWithAFrontMethod()
        {
            // The front handlers are wiped first, so the handler added next is the only one that
            // can mark a process as Front.
            await ProcessArtifacts();
            (await _hub.Run("FrontProcessHandlers.DeleteAll")).Ok();
            (await _hub.Run("FrontProcessHandlers.Add", new { Layer = "system", Method = "System.W7.Cleanup", ProcessName = "System.WFM.StartKeys.Cleanup", HandlerType = "Execute", SaveCompleted = false, SaveManual = false })).Ok();

            // The tree nests catalogs by the dotted name's segments, System → WFM → StartKeys,
            // with the last segment "Cleanup" as the leaf's Action. Front is true because the
            // handler's ProcessName matches. LayersByType is keyed by the artifact's type name.
            var tree = (await _hub.Run("System.WFM.Process.GetTree {}")).Ok();
            var startKeys = tree["Catalogs"].Single(c => (string)c["Name"] == "System")["Catalogs"].Single(c => (string)c["Name"] == "WFM")["Catalogs"].Single(c => (string)c["Name"] == "StartKeys");
            var cleanup = startKeys["Contents"].Single();
            Assert.Equal("Cleanup", (string)cleanup["Action"]);
            Assert.True((bool)cleanup["Front"]);
            Assert.Equal("system", (string)tree["LayersByType"]["SystemWFMStartKeysCleanup"]);
        }

        [Fact]
        public async Task CrudModelPropertiesAndCommandStructureAreRead()
        {
            // Creates a throw-away CRUD model config, which the test deletes again at its end.
            var id = (long)(await _hub.Run("CRUDModels.Add", new
            {
                Layer = "hub", Name = "W7Gadget", Table = "hub.w7_gadgets", ServiceType = "W7Gadgets", Type = "Simple", KeyName = "Id", KeyType = "long",
                Identity = true, Properties = new[] { new { Name = "Name", Type = "string" } }, Handlers = new[] { "Add" }
            })).Ok()["Model"]["Id"];

            // The process takes its input as lower-case "model" and answers with the model's
            // config. A name with no config fails with ModelNotFound.
            Assert.Equal("hub.w7_gadgets", (string)(await Start("System.WFM.CRUD.GetProperties", new { model = "W7Gadget" })).Ok()["Result"]["config"]["Table"]);
            (await Start("System.WFM.CRUD.GetProperties", new { model = "W7Nowhere" })).IsError("ModelNotFound");
            // GetCommandStructure reads the config of the existing Project model, whose service
            // type is "Projects".
            Assert.Equal("Projects", (string)(await Start("System.WFM.CRUD.GetCommandStructure", new { model = "Project" })).Ok()["Result"]["config"]["ServiceType"]);
            (await _hub.Run("CRUDModels.Delete", new { Id = id })).Ok();
        }

        [Fact]
        public async Task PermissionIsGivenToRolesAndTakenBack()
        {
            // Builds the grant of "Hub.W7.Read" to the named roles; role names that do not exist
            // yet are given here too.
            object Request(params string[] roles) => new { Roles = roles.Select(r => new { RoleId = r }), Permission = new { PermissionId = "Hub.W7.Read" } };
            // Reads one role's permission ids from Auth.Role.GetAll. Single throws if no role, or
            // more than one, has that name.
            async Task<string[]> Held(string role) =>
                (await _hub.Run("Auth.Role.GetAll {}")).Ok()["Roles"].Single(r => (string)r["Name"] == role)["Permissions"].Select(p => (string)p).ToArray();

            (await Start("System.WFM.API.Common.AddPermissionToRoles", Request("w7a", "w7b"))).Ok();
            // Both roles named in one request receive the permission, and one remove request takes
            // it from both. A remove naming an unknown role fails with RoleNotFound.
            Assert.Contains("Hub.W7.Read", await Held("w7a"));
            Assert.Contains("Hub.W7.Read", await Held("w7b"));
            (await Start("System.WFM.API.Common.RemovePermissionToRoles", Request("w7a", "w7b"))).Ok();
            Assert.DoesNotContain("Hub.W7.Read", await Held("w7a"));
            Assert.DoesNotContain("Hub.W7.Read", await Held("w7b"));

            (await Start("System.WFM.API.Common.RemovePermissionToRoles", Request("w7nobody"))).IsError("RoleNotFound");
        }

        [Fact]
        public async Task StartKeysOfEndedRunsArePurged()
        {
            (await Start("System.WFM.StartKeys.Cleanup", new { OlderThanHours = 24 })).Ok();

            // Start waits for each run to end, so the first cleanup has ended before the second
            // begins. With OlderThanHours 0, at least one key is expected to be purged; the check
            // uses >= because the shared fixture may hold more ended runs.
            Assert.True((long)(await Start("System.WFM.StartKeys.Cleanup", new { OlderThanHours = 0 })).Ok()["Result"]["Purged"] >= 1);
        }

        [Fact]
        public async Task MailIsRenderedFromItsTemplateAndDelivered()
        {
            // The mail server resolved from the host's container writes each delivered mail as a
            // file in this folder.
            var folder = _hub.Host.Container.Resolve<MailServer>().Folder;
            (await _hub.Run("System.CRUD.Models.Action", new { Model = "MailTemplate", Action = "Add", Data = new { Name = "w7-welcome", Subject = "Hi {{name}}", Body = "Hello {{name}} from {{org}}", HtmlBody = false, Data = new { FieldNames = new[] { "name", "org" } } } })).Ok();
            // Snapshot of existing files, so the one mail this send produces can be told apart
            // from earlier ones.
            var before = Directory.GetFiles(folder).ToHashSet();

            (await Start("System.SendEmail", new { NameOfEmailTemplate = "w7-welcome", FromAddress = "hub@localhost", AddressesTo = new[] { "ann@example.org" }, FieldNames = new { name = "Ann", org = "ACME" } })).Ok();
            // Single throws unless exactly one new file appeared.
            var mail = File.ReadAllText(Directory.GetFiles(folder).Single(f => !before.Contains(f)));
            // The body is matched by its Base64 form, since the mail file holds the UTF-8 text
            // that way. The text is the template with {{name}} and {{org}} replaced from
            // FieldNames.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("Hello Ann from ACME")), mail);

            (await Start("System.SendEmail", new { NameOfEmailTemplate = "w7-nowhere", AddressesTo = new[] { "ann@example.org" } })).IsError("EmailTemplateError");
        }

        [Fact]
        public async Task ContainerIsRestartedThroughPortainer()
        {
            // The Listen address uses port 0, so a free port is picked and read back through
            // portainer.Url. The server knows only the one container configured here.
            using var portainer = new PortainerServer(new HubSettings(JObject.Parse("{\"Portainer\":{\"Listen\":\"127.0.0.1:0\",\"Containers\":[\"zensatec-front_process_handlers-1\"]}}")));
            // The earlier PORTAINER_URL value is kept so the finally block can put it back for
            // tests that run later.
            var url = Environment.GetEnvironmentVariable("PORTAINER_URL");
            Environment.SetEnvironmentVariable("PORTAINER_URL", portainer.Url);
            using var http = new HttpClient();
            // Reads of the container list are sent with an X-API-Key header.
            http.DefaultRequestHeaders.Add("X-API-Key", "local-portainer-token");
            // Reads the start time of the one container the server knows, through its container
            // list endpoint.
            async Task<DateTime> StartedAt() => (DateTime)JArray.Parse(await http.GetStringAsync(portainer.Url + "/api/endpoints/1/docker/containers/json")).Single()["StartedAt"];
            try
            {
                var before = await StartedAt();
                (await _hub.Run("System.WFM.Docker.Containers.Restart {}")).Ok();
                // A restart is expected to move the container's start time later.
                Assert.True(await StartedAt() > before);
                // For an unknown container name, the code is checked inside the error Message
                // rather than with IsError.
                Assert.Contains("ContainerNotFound", (string)(await _hub.Run("System.WFM.Docker.Containers.Restart {\"ContainerName\":\"w7-nowhere\"}"))["Error"]["Message"]);
            }
            finally
            {
                // Restores the earlier value even when an assertion fails; a null value removes
                // the variable.
                Environment.SetEnvironmentVariable("PORTAINER_URL", url);
            }
        }
    }
}
