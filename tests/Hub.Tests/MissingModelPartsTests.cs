/*
 * Exercises the CmdTesterCase, MailTemplate, SchedulerJob and MailLog models through the shared
 * HubFixture. Each step types a command at the host's dispatch and checks the answer with Ok, or
 * with IsError and the expected error code. Rows for MailTemplate, SchedulerJob and MailLog are
 * created by the private Add helper, which calls the model's service directly. Every later step
 * then goes through dispatch, so the helper's Add and dispatch must agree on the row's Id. The
 * "hub" collection gives every test the same fixture, and xUnit runs the tests of one collection
 * one after another.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The models whose parts no file held (CmdTesterCase, MailTemplate, SchedulerJob, MailLog's executor) through the host's dispatch.</summary>
    [Collection("hub")]
    public class MissingModelPartsTests
    {
        /// <summary>
        /// Shared by every test in the "hub" collection, so rows one test leaves behind stay
        /// visible to the others.
        /// </summary>
        private readonly HubFixture _hub;

        public MissingModelPartsTests(HubFixture hub)
        {
            _hub = hub;
        }

        /// <summary>
        /// Builds one filter condition for the QueryFilter commands. Compare is always "Equal", and
        /// Type defaults to "string" unless the caller passes another.
        /// </summary>
        private static object Is(string name, object value, string type = "string") => new { Name = name, Type = type, Compare = "Equal", Value = value };

        /// <summary>
        /// Joins conditions with "And", so Both(Is("CommandName", "Projects.Add"), Is("Name",
        /// "plain")) matches only rows where both fields are equal.
        /// </summary>
        private static object Both(params object[] conditions) => new { Operator = "And", Conditions = conditions };

        /// <summary>Adds a row the way a process's CRUD stage does: models without an Add command are filled so.</summary>
        private async Task<long> Add(string model, object row) =>
            (long)(await _hub.Host.Models.GetService(model).ExecuteAsync("Add", JObject.FromObject(row)))["Model"]["Id"];

        [Fact]
        public async Task CmdTesterCaseIsAddedFoundUpdatedAndDeleted()
        {
            // Case goes in as a JSON string and the new Id comes back under Result. A second Add
            // with the same CommandName and Name is expected to fail with UniqueViolation, even
            // though its Case differs.
            var id = (long)(await _hub.Run("CmdTesterCases.Add", new { CommandName = "Projects.Add", Name = "plain", Case = "{\"Name\":\"x\"}" })).Ok()["Result"]["Id"];
            (await _hub.Run("CmdTesterCases.Add", new { CommandName = "Projects.Add", Name = "plain", Case = "{}" })).IsError("UniqueViolation");

            // QueryFilterSingle answers under Result for this model, while the MailTemplates and
            // SchedulerJobs queries below answer under Model.
            var found = (await _hub.Run("CmdTesterCases.QueryFilterSingle", new { Filter = Both(Is("CommandName", "Projects.Add"), Is("Name", "plain")) })).Ok();
            Assert.Equal(id, (long)found["Result"]["Id"]);
            (await _hub.Run("CmdTesterCases.Update", new { Model = new { Id = id, Front = true, Description = "front" } })).Ok();
            // The Update named only Front and Description, so the read-back checks that Case keeps
            // its original text unchanged.
            var read = (await _hub.Run("CmdTesterCases.Get", new { Id = id })).Ok()["Result"];
            Assert.True((bool)read["Front"]);
            Assert.Equal("{\"Name\":\"x\"}", (string)read["Case"]);

            (await _hub.Run("CmdTesterCases.Delete", new { Id = id })).Ok();
            (await _hub.Run("CmdTesterCases.Get", new { Id = id })).IsError("EntityNotFound");
        }

        [Fact]
        public async Task CaseSaveAddsACaseThenUpdatesIt()
        {
            // CaseSave takes Case as an object rather than a string. The first save for a command
            // and name reports Created true, the new CaseId and AdapterType "crud".
            var added = (await _hub.Run("System.CmdTester.CaseSave", new { CommandName = "Projects.Add", Name = "saved", Case = new { Name = "x" } })).Ok();
            Assert.True((bool)added["Created"]);
            Assert.Equal("crud", (string)added["AdapterType"]);

            // The same CommandName and Name a second time update the existing row: Created is
            // false and the CaseId is unchanged. The object {Name:"y"} is then stored as the
            // compact text {"Name":"y"}.
            var updated = (await _hub.Run("System.CmdTester.CaseSave", new { CommandName = "Projects.Add", Name = "saved", Description = "again", Case = new { Name = "y" } })).Ok();
            Assert.False((bool)updated["Created"]);
            Assert.Equal((long)added["CaseId"], (long)updated["CaseId"]);
            var saved = (await _hub.Run("CmdTesterCases.Get", new { Id = (long)added["CaseId"] })).Ok()["Result"];
            Assert.Equal("again", (string)saved["Description"]);
            Assert.Equal("{\"Name\":\"y\"}", (string)saved["Case"]);
        }

        [Fact]
        public async Task CaseSaveRefusesACaseOutsideItsCommand()
        {
            (await _hub.Run("System.CmdTester.CaseSave", new { CommandName = "Projects.Add", Name = "no name", Case = new { Description = "d" } })).IsError("CaseInvalid");
            (await _hub.Run("System.CmdTester.CaseSave", new { CommandName = "Nothing.Such", Name = "x", Case = new { } })).IsError("CommandNotFound");
            // Both refused saves are checked to have written nothing, using an "Or" filter that
            // would match either name. A Total of 0 means neither row exists.
            var saved = new { Operator = "Or", Conditions = new[] { Is("Name", "no name"), Is("CommandName", "Nothing.Such") } };
            Assert.Equal(0, (int)(await _hub.Run("CmdTesterCases.QueryFilter", new { Filter = saved })).Ok()["Total"]);
        }

        [Fact]
        public async Task MailTemplateIsFoundByNameUpdatedAndDeleted()
        {
            // The placeholders in Subject, Html and Text are stored literally; nothing here
            // renders them.
            var id = await Add("MailTemplate", new { Name = "welcome", Subject = "Hi {{name}}", Html = "<b>{{name}}</b>", Text = "{{name}}" });

            var found = (await _hub.Run("MailTemplates.QueryFilterSingle", new { Filter = Is("Name", "welcome") })).Ok()["Model"];
            Assert.Equal("Hi {{name}}", (string)found["Subject"]);
            (await _hub.Run("MailTemplates.Update", new { Model = new { Id = id, Subject = "Hello {{name}}" } })).Ok();
            Assert.Equal("Hello {{name}}", (string)(await _hub.Run("MailTemplates.QueryFilterFirst", new { Filter = Is("Name", "welcome") })).Ok()["Model"]["Subject"]);

            (await _hub.Run("MailTemplates.Delete", new { Id = id })).Ok();
            // With Default true, a filter that matches no row answers with a null Model. Without
            // Default, the same query fails with EntityNotFound.
            Assert.True((await _hub.Run("MailTemplates.QueryFilterSingle", new { Filter = Is("Name", "welcome"), Default = true })).Ok()["Model"].Type == JTokenType.Null);
            (await _hub.Run("MailTemplates.QueryFilterSingle", new { Filter = Is("Name", "welcome") })).IsError("EntityNotFound");
        }

        [Fact]
        public async Task SchedulerJobIsFoundByName()
        {
            // The name holds a slash and non-ASCII letters, and Retry is a nested object. Both are
            // read back unchanged below.
            await Add("SchedulerJob", new { Name = "system/Проверка", Process = "System.Mail.Execute", Enabled = true, Retry = new { Attempts = 3 } });

            var job = (await _hub.Run("SchedulerJobs.QueryFilterSingle", new { Filter = Is("Name", "system/Проверка") })).Ok()["Model"];
            Assert.Equal("System.Mail.Execute", (string)job["Process"]);
            Assert.Equal(3, (int)job["Retry"]["Attempts"]);
            // Config takes an empty JSON body and reports the table that backs the model.
            Assert.Equal("crud_job", (string)(await _hub.Run("SchedulerJobs.Config {}")).Ok()["Table"]);
        }

        [Fact]
        public async Task MailLogIsMarkedAndFoundByStatus()
        {
            // CreatedAt is sent in UTC and the row starts with Status "queued".
            var id = await Add("MailLog", new { To = "dev@hub.local", Subject = "Hi", Status = "queued", CreatedAt = DateTime.UtcNow });

            (await _hub.Run("MailLogs.Update", new { Model = new { Id = id, Status = "sent", MailId = "m-1" } })).Ok();
            // After the update, the row is found by recipient plus the new status "sent", and its
            // MailId is read back. A status outside the accepted set, such as "lost", is then
            // refused with ValidationFailed.
            var sent = (await _hub.Run("MailLogs.QueryFilterSingle", new { Filter = Both(Is("To", "dev@hub.local"), Is("Status", "sent")) })).Ok()["Model"];
            Assert.Equal("m-1", (string)sent["MailId"]);
            (await _hub.Run("MailLogs.Update", new { Model = new { Id = id, Status = "lost" } })).IsError("ValidationFailed");
        }
    }
}
