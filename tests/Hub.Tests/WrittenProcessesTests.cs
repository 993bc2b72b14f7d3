/*
 * Runs the processes behind the front handlers: servers, projects, contours, tasks, mail and
 * scheduler seeds, API method data and removal, and the contour seed. Each test checks the
 * answers, rows and drafts they produce. The constructor empties five tables before each test. Sql
 * writes tables directly, and ApiMethodAdd builds an API method together with its handler row,
 * role drafts and catalog draft. DisposeAsync runs after each test through IAsyncLifetime.
 */
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The processes that front handlers start and no file of the first commit held, typed at the host's dispatch.</summary>
    [Collection("hub")]
    public class WrittenProcessesTests : IAsyncLifetime
    {
        private readonly HubFixture _hub;

        public WrittenProcessesTests(HubFixture hub)
        {
            _hub = hub;
            // Wait blocks because a constructor cannot await. The answers are not checked, so a
            // table that is already empty does not stop the test.
            foreach (var clear in new[] { "Projects.DeleteAll", "Servers.DeleteAll", "ServerProjects.DeleteAll", "Contours.DeleteAll", "ServerOperations.DeleteAll" })
                _hub.Run(clear).Wait();
        }

        /// <summary>
        /// Nothing is prepared before a test. IAsyncLifetime is implemented for its DisposeAsync.
        /// </summary>
        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>Drops the drafts the API method and seed tests leave in the contour (they would hold up a branch load), and the right their roles hold.</summary>
        public async Task DisposeAsync()
        {
            // Each tuple is the Module, Type and Name of a draft. The answers are not checked, so
            // a draft a test never made does not fail the cleanup.
            foreach (var (module, type, name) in new[] { ("AUTH", "CATALOG", "api-hub"), ("AUTH", "ROLE", "api-dev"), ("AUTH", "ROLE", "api-ops"), ("AUTH", "ROLE", "api-admin"), ("FPH", "FRONT", "Seed.Method"), ("BPH", "BACK", "Seed.Command") })
                await _hub.Run("Dynamic.DeleteDraft", new { Artifact = new { Module = module, Type = type, Name = name } });
            // ApiMethodAdd assigns Api.Other to all three roles, so it is taken out of each.
            foreach (var role in new[] { "api-dev", "api-ops", "api-admin" })
                await _hub.Run("Auth.Permission.RemoveFromRole", new { RoleId = role, Permissions = new[] { "Api.Other" } });
        }

        /// <summary>Writes to a table that the platform's other services fill (artifacts, scheduler jobs).</summary>
        private async Task Sql(string text)
        {
            // Each call opens its own connection from the host's database settings, and await
            // using disposes it.
            await using var db = new NpgsqlConnection(_hub.Host.Settings.Database);
            await db.OpenAsync();
            await new NpgsqlCommand(text, db).ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Hub.Servers.Add answers the new server's key as ServerId.
        /// </summary>
        private async Task<long> ServerAdd(string name) =>
            (long)(await _hub.Run("Hub.Servers.Add", new { Name = name, Address = "10.0.0.1" })).Ok()["ServerId"];

        [Fact]
        public async Task ServerNameIsTakenOnce()
        {
            // The second Add reuses the name with another address and is refused with
            // NameAlreadyExists.
            await ServerAdd("node1");

            (await _hub.Run("Hub.Servers.Add {\"Name\":\"node1\",\"Address\":\"10.0.0.2\"}")).IsError("NameAlreadyExists");
        }

        [Fact]
        public async Task ServerIsAnsweredWithWhatItsAgentKnows()
        {
            var id = await ServerAdd("node1");

            // The answer joins the row to its agent's view: the agent reads as online, and a new
            // server has no contours.
            var server = (await _hub.Run("Hub.Servers.Get", new { Id = id })).Ok()["Server"];
            Assert.Equal("node1", (string)server["Name"]);
            Assert.True((bool)server["AgentOnline"]);
            Assert.Empty(server["Agent"]["Contours"]);

            (await _hub.Run("Hub.Servers.Get {\"Id\":987654}")).IsError("ServerNotFound");
        }

        [Fact]
        public async Task ServersProjectsContoursAndOperationsAreListedByTheirServer()
        {
            // Projects.Add answers the new row under Result.
            var project = (long)(await _hub.Run("Projects.Add {\"Name\":\"hub\"}")).Ok()["Result"]["Id"];
            var other = (long)(await _hub.Run("Projects.Add {\"Name\":\"other\"}")).Ok()["Result"]["Id"];
            var server = await ServerAdd("node1");
            // Both projects are linked to the server, but the contour below is added only under
            // hub.
            foreach (var linked in new[] { project, other })
                (await _hub.Run("Hub.Servers.Projects.Add", new { ServerId = server, ProjectId = linked })).Ok();
            var contour = (long)(await _hub.Run("Hub.Servers.Projects.Contours.Add", new { ServerId = server, ProjectId = project, Name = "dev", Domain = "dev.example.org", Mode = "dynamic", Branch = "dev" })).Ok()["ContourId"];
            // Two operations are added to the contour, first and then second.
            foreach (var type in new[] { "first", "second" })
                (await _hub.Run("ServerOperations.Add", new { ServerId = server, ContourId = contour, Type = type, Status = "succeeded" })).Ok();

            var projects = (await _hub.Run("Hub.Servers.Projects.Query", new { ServerId = server })).Ok()["Projects"];
            // Each entry is a project name and its contour count, sorted before comparing: hub has
            // 1 and other 0.
            Assert.Equal(new[] { "hub:1", "other:0" }, projects.Select(p => $"{p["Name"]}:{p["Contours"]}").OrderBy(p => p));

            var contours = (await _hub.Run("Hub.Servers.Projects.Contours.Query", new { ServerId = server, ProjectId = project })).Ok()["Contours"];
            Assert.Equal("dev", (string)contours.Single()["Name"]);
            // Other is linked to the server but has no contour, so its list is empty.
            Assert.Empty((await _hub.Run("Hub.Servers.Projects.Contours.Query", new { ServerId = server, ProjectId = other })).Ok()["Contours"]);

            // Operations come back in reverse order of adding, so second comes before first.
            var operations = (await _hub.Run("Hub.Servers.Projects.Contours.Operations.Query", new { ContourId = contour })).Ok()["Operations"];
            Assert.Equal(new[] { "second", "first" }, operations.Select(o => (string)o["Type"]));
        }

        [Fact]
        public async Task MailTemplatesSeedRewritesAChangedTemplateOnlyWhenAskedTo()
        {
            (await _hub.Run("System.Mail.Templates.Seed {}")).Ok();
            // A filter selecting the seeded auth.invite template by Name, used for both reads.
            var byName = "{\"Filter\":{\"Operator\":\"And\",\"Conditions\":[{\"Name\":\"Name\",\"Type\":\"string\",\"Compare\":\"Equal\",\"Value\":\"auth.invite\"}]}}";
            var seeded = (await _hub.Run("MailTemplates.QueryFilterSingle " + byName)).Ok()["Model"];
            (await _hub.Run("MailTemplates.Update", new { Model = new { Id = (long)seeded["Id"], Subject = "changed" } })).Ok();

            // Without Overwrite the seed leaves the changed template alone: Skipped 1, Updated 0.
            var kept = (await _hub.Run("System.Mail.Templates.Seed {}")).Ok();
            Assert.Equal((1, 0), ((int)kept["Skipped"], (int)kept["Updated"]));
            // With Overwrite it rewrites the template, so the Subject below matches the seeded one
            // again.
            var rewritten = (await _hub.Run("System.Mail.Templates.Seed {\"Overwrite\":true}")).Ok();
            Assert.Equal(1, (int)rewritten["Updated"]);

            Assert.Equal((string)seeded["Subject"], (string)(await _hub.Run("MailTemplates.QueryFilterSingle " + byName)).Ok()["Model"]["Subject"]);
        }

        [Fact]
        public async Task SchedulerJobsSeedAddsTheJobsCallersRunByNameOnce()
        {
            // crud_job is emptied so the first seed adds every job. It is emptied again at the
            // end.
            await Sql("DELETE FROM crud_job");
            (await _hub.Run("System.Scheduler.Jobs.Seed {}")).Ok();

            var job = (await _hub.Run("SchedulerJobs.QueryFilterSingle {\"Filter\":{\"Operator\":\"And\",\"Conditions\":[{\"Name\":\"Name\",\"Type\":\"string\",\"Compare\":\"Equal\",\"Value\":\"system/Отправка письма\"}]}}")).Ok();
            Assert.Equal("System.Mail.Execute", (string)job["Model"]["Process"]);
            var again = (await _hub.Run("System.Scheduler.Jobs.Seed {}")).Ok();
            // The second seed finds all three jobs by name and adds none: Added 0, Skipped 3.
            Assert.Equal((0, 3), ((int)again["Added"], (int)again["Skipped"]));
            await Sql("DELETE FROM crud_job");
        }

        [Fact]
        public async Task TaskIsAddedOpenWithItsBranchNamedByNumberAndSlug()
        {
            var project = (long)(await _hub.Run("Projects.Add {\"Name\":\"hub\"}")).Ok()["Result"]["Id"];

            // The branch is task/ plus the IssueId plus a slug made from Slug. "Login Page!"
            // becomes login-page: lower case, the space turned into a hyphen and "!" dropped. A
            // new task's status is open.
            var added = (await _hub.RunToEnd("Hub.Tasks.Add", new { ProjectId = project, Title = "Вход", Kind = "feature", Slug = "Login Page!" })).Ok()["Result"];
            Assert.Equal(($"task/{added["IssueId"]}-login-page", "open"), ((string)added["Branch"], (string)added["Status"]));

            (await _hub.RunToEnd("Hub.Tasks.Add {\"ProjectId\":987654,\"Title\":\"x\",\"Kind\":\"bug\"}")).IsError("ProjectNotFound");
        }

        /// <summary>An API method as System.WFM.API.Upsert leaves it: its FrontHandler row, its right in a catalog and in roles (one by a mask).</summary>
        private async Task ApiMethodAdd(string method)
        {
            (await _hub.Run("FrontProcessHandlers.Add", new { Layer = "hub", Method = method, ProcessName = method, HandlerType = "Execute", SaveCompleted = true, SaveManual = false, CommandDto = new[] { new { Name = "Id", Type = "long" } }, ErrorsDto = new[] { new { Code = "NotFound" } } })).Ok();
            // Each role first gets Api.Other assigned, then its role draft is upserted with an
            // Allow list. api-dev lists the method and Api.Other, api-ops only the method,
            // api-admin the mask Api.*. The catalog draft then lists the method and Api.Other.
            foreach (var (role, allow) in new[] { ("api-dev", new[] { method, "Api.Other" }), ("api-ops", new[] { method }), ("api-admin", new[] { "Api.*" }) })
            {
                (await _hub.Run("Auth.Permission.AssignToRole", new { RoleId = role, Permissions = new[] { "Api.Other" } })).Ok();
                (await _hub.Run("Dynamic.Upsert", new { Artifact = new { Module = "AUTH", Type = "ROLE", Name = role }, SourceData = new { Layer = "hub", Allow = allow } })).Ok();
            }
            (await _hub.Run("Dynamic.Upsert", new { Artifact = new { Module = "AUTH", Type = "CATALOG", Name = "api-hub" }, SourceData = new { Layer = "hub", Permissions = new[] { new { StrId = method, Kind = "method" }, new { StrId = "Api.Other", Kind = "method" } } } })).Ok();
        }

        [Fact]
        public async Task ApiMethodRelatedDataNamesItsCatalogTheRolesThatGrantItAndTheCatalogs()
        {
            await ApiMethodAdd("Api.Related");

            var related = (await _hub.Run("System.WFM.API.GetRelatedData {\"MethodName\":\"Api.Related\"}")).Ok();

            // Catalog names the one catalog holding the method. PermissionRoles lists every role
            // granting it, api-admin through its mask. CommandDTO and ErrorsDTO come from the
            // FrontHandler row.
            Assert.Equal("api-hub", (string)related["Catalog"]);
            Assert.Equal(new[] { "api-hub" }, related["Catalogs"].Select(c => (string)c));
            Assert.Equal(new[] { "api-admin:Api.*", "api-dev:Api.Related", "api-ops:Api.Related" }, related["PermissionRoles"].Select(r => $"{r["Role"]}:{r["Permission"]}"));
            Assert.Equal(("Id", "NotFound"), ((string)related["CommandDTO"].Single()["Name"], (string)related["ErrorsDTO"].Single()["Code"]));
            // A method not published yet: the error codes its process declares
            var unpublished = (await _hub.Run("System.WFM.API.GetRelatedData {\"MethodName\":\"Hub.Projects.Repositories.Add\"}")).Ok();
            // A method with no FrontHandler row answers the error codes its process declares. They
            // are sorted before comparing.
            Assert.Equal(new[] { "LinkAlreadyExists", "ProjectNotFound", "RepositoryNotFound" }, unpublished["ErrorsDTO"].Select(e => (string)e["Code"]).OrderBy(c => c));
            Assert.Equal("FileNotFound", (string)(await _hub.Run("System.WFM.API.GetRelatedData {\"MethodName\":\"System.Files.Delete\"}")).Ok()["ErrorsDTO"].Single()["Code"]);
        }

        [Fact]
        public async Task ApiMethodRemovalTakesItsRightOutOfCatalogAndRoles()
        {
            await ApiMethodAdd("Api.Removed");

            // Removal deletes the FrontHandler row and edits drafts. The catalog and api-dev
            // drafts are rewritten because they still hold Api.Other. The api-ops draft, whose
            // Allow held only this method, is dropped.
            var removed = (await _hub.Run("System.WFM.API.Remove {\"MethodName\":\"Api.Removed\"}")).Ok();
            Assert.True((bool)removed["RecordDeleted"]);
            Assert.Equal("api-hub", (string)removed["Catalog"]);
            Assert.Equal(new[] { "AUTH/CATALOG/api-hub", "AUTH/ROLE/api-dev" }, removed["Drafts"].Select(d => (string)d).OrderBy(d => d));
            Assert.Equal("AUTH/ROLE/api-ops", (string)removed["DraftsDropped"].Single());
            var catalog = (await _hub.Run("Dynamic.Artifact.Get {\"Artifact\":{\"Module\":\"AUTH\",\"Type\":\"CATALOG\",\"Name\":\"api-hub\"}}")).Ok();
            // The catalog keeps only Api.Other. A second removal is refused with MethodNotFound. A
            // method whose FPH artifact has been committed is refused with ApiCommitted.
            Assert.Equal("Api.Other", (string)catalog["SourceData"]["Permissions"].Single()["StrId"]);

            (await _hub.Run("System.WFM.API.Remove {\"MethodName\":\"Api.Removed\"}")).IsError("MethodNotFound");
            (await _hub.Run("Dynamic.Upsert", new { Artifact = new { Module = "FPH", Type = "FRONT", Name = "Api.Committed" }, SourceData = new { Layer = "hub", Method = "Api.Committed" } })).Ok();
            (await _hub.Run("Dynamic.Commit", new { Keys = new[] { "FPH/FRONT/Api.Committed" }, Message = "api" })).Ok();
            (await _hub.Run("System.WFM.API.Remove {\"MethodName\":\"Api.Committed\"}")).IsError("ApiCommitted");
        }

        [Fact]
        public async Task ContourSeedMirrorsTheRegistriesItDoesNotHoldYet()
        {
            // Front handlers are cleared with their own DeleteAll. Back handlers and CRUD models
            // are cleared through System.CRUD.Models.Action, which names the model and the action.
            // Then one front and one back handler row are added, and no CRUD model.
            foreach (var clear in new[] { "FrontProcessHandlers.DeleteAll {}", "System.CRUD.Models.Action {\"Model\":\"BackProcessHandler\",\"Action\":\"DeleteAll\"}", "System.CRUD.Models.Action {\"Model\":\"CRUDModel\",\"Action\":\"DeleteAll\"}" })
                (await _hub.Run(clear)).Ok();
            (await _hub.Run("FrontProcessHandlers.Add", new { Layer = "hub", Method = "Seed.Method", ProcessName = "Seed.Method", HandlerType = "Execute", SaveCompleted = true, SaveManual = false })).Ok();
            (await _hub.Run("System.CRUD.Models.Action", new { Model = "BackProcessHandler", Action = "Add", Data = new { Layer = "hub", ServiceType = "Seed", CommandName = "Seed.Command", ProcessName = "Seed.Method", HandlerType = "Execute", SaveCompleted = true, SaveManual = false } })).Ok();

            var seeded = (await _hub.Run("System.Contour.Seed {}")).Ok();
            // The seed mirrors rows that have no artifact yet: one front, one back, zero CRUD. The
            // mirrored front artifact's Origin reads draft.
            Assert.Equal((1, 1, 0), ((int)seeded["Fph"]["Mirrored"], (int)seeded["Bph"]["Mirrored"], (int)seeded["Crud"]["Mirrored"]));
            Assert.Equal("draft", (string)(await _hub.Run("Dynamic.Artifact.Get {\"Artifact\":{\"Module\":\"FPH\",\"Type\":\"FRONT\",\"Name\":\"Seed.Method\"}}")).Ok()["Origin"]);
            // The second run finds the artifact already there: Mirrored 0, Skipped 1. DisposeAsync
            // drops the Seed.Method and Seed.Command drafts.
            var again = (await _hub.Run("System.Contour.Seed {}")).Ok();
            Assert.Equal((0, 1), ((int)again["Fph"]["Mirrored"], (int)again["Fph"]["Skipped"]));

        }
    }
}
