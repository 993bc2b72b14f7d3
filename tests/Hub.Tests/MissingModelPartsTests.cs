using CRUD.Core.Contract;
using CRUD.Models.Artifact;
using CRUD.Models.Issue;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Hub.Tests
{
    /// <summary>Reads selected properties of tasks and artifacts with typed stages, as Hub.Tasks.Close and System.WFM.Process.GetTree do.</summary>
    public class QueryPropertiesProbe : BaseTypedProcess<JObject, QueryPropertiesProbe.Found, QueryPropertiesProbe.Found>
    {
        public class Found
        {
            public JObject[] Issues { get; set; }
            public JObject[] Artifacts { get; set; }
        }

        public QueryPropertiesProbe(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public StartDefinition Start() => new StartDefinition("Start") { GetNextStage = () => IssuesGet };

        public CRUDQueryProperties<IssueEntity> IssuesGet() => new CRUDQueryProperties<IssueEntity>("Issues")
        {
            GetData = stage => new CRUDQueryPropertiesRequest<IssueEntity>
            {
                Filter = QB.Filter("And",
                    QB.Condition("long", "ContourId", "Equal", (long)InitObject["ContourId"]),
                    QB.Condition("string[]", "Status", "In", new[] { "in_progress", "done" }))
            }.Select(x => x.Status),
            GetNextStage = result =>
            {
                Context.Issues = result.Models;
                return ArtifactsGet;
            }
        };

        public CRUDQueryProperties<ArtifactEntity> ArtifactsGet() => new CRUDQueryProperties<ArtifactEntity>("Artifacts")
        {
            GetData = stage => new CRUDQueryPropertiesRequest<ArtifactEntity>
            {
                Filter = QB.Filter("And", QB.Condition("string", "Project", "Equal", (string)InitObject["Project"])),
                Limit = 100000
            }.Select(x => x.Layer),
            GetNextStage = result =>
            {
                Context.Artifacts = result.Models;
                return End;
            }
        };

        public EndDefinition End() => new EndDefinition("End") { GetData = stage => SuccessResult(Context) };
    }

    /// <summary>The models whose parts no file held (CmdTesterCase, MailTemplate, SchedulerJob, MailLog's executor) through the host's dispatch.</summary>
    [Collection("hub")]
    public class MissingModelPartsTests
    {
        private readonly HubFixture _hub;

        public MissingModelPartsTests(HubFixture hub)
        {
            _hub = hub;
        }

        private static object Is(string name, object value, string type = "string") => new { Name = name, Type = type, Compare = "Equal", Value = value };

        private static object Both(params object[] conditions) => new { Operator = "And", Conditions = conditions };

        /// <summary>Adds a row the way a process's CRUD stage does: models without an Add command are filled so.</summary>
        private async Task<long> Add(string model, object row) =>
            (long)(await _hub.Host.Models.GetService(model).ExecuteAsync("Add", JObject.FromObject(row)))["Model"]["Id"];

        [Fact]
        public async Task CmdTesterCaseIsAddedFoundUpdatedAndDeleted()
        {
            var id = (long)(await _hub.Run("CmdTesterCases.Add", new { CommandName = "Projects.Add", Name = "plain", Case = "{\"Name\":\"x\"}" })).Ok()["Result"]["Id"];
            (await _hub.Run("CmdTesterCases.Add", new { CommandName = "Projects.Add", Name = "plain", Case = "{}" })).IsError("UniqueViolation");

            var found = (await _hub.Run("CmdTesterCases.QueryFilterSingle", new { Filter = Both(Is("CommandName", "Projects.Add"), Is("Name", "plain")) })).Ok();
            Assert.Equal(id, (long)found["Result"]["Id"]);
            (await _hub.Run("CmdTesterCases.Update", new { Model = new { Id = id, Front = true, Description = "front" } })).Ok();
            var read = (await _hub.Run("CmdTesterCases.Get", new { Id = id })).Ok()["Result"];
            Assert.True((bool)read["Front"]);
            Assert.Equal("{\"Name\":\"x\"}", (string)read["Case"]);

            (await _hub.Run("CmdTesterCases.Delete", new { Id = id })).Ok();
            (await _hub.Run("CmdTesterCases.Get", new { Id = id })).IsError("EntityNotFound");
        }

        [Fact]
        public async Task CaseSaveAddsACaseThenUpdatesIt()
        {
            var added = (await _hub.Run("System.CmdTester.CaseSave", new { CommandName = "Projects.Add", Name = "saved", Case = new { Name = "x" } })).Ok();
            Assert.True((bool)added["Created"]);
            Assert.Equal("crud", (string)added["AdapterType"]);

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
            var saved = new { Operator = "Or", Conditions = new[] { Is("Name", "no name"), Is("CommandName", "Nothing.Such") } };
            Assert.Equal(0, (int)(await _hub.Run("CmdTesterCases.QueryFilter", new { Filter = saved })).Ok()["Total"]);
        }

        [Fact]
        public async Task MailTemplateIsFoundByNameUpdatedAndDeleted()
        {
            var id = await Add("MailTemplate", new { Name = "welcome", Subject = "Hi {{name}}", Html = "<b>{{name}}</b>", Text = "{{name}}" });

            var found = (await _hub.Run("MailTemplates.QueryFilterSingle", new { Filter = Is("Name", "welcome") })).Ok()["Model"];
            Assert.Equal("Hi {{name}}", (string)found["Subject"]);
            (await _hub.Run("MailTemplates.Update", new { Model = new { Id = id, Subject = "Hello {{name}}" } })).Ok();
            Assert.Equal("Hello {{name}}", (string)(await _hub.Run("MailTemplates.QueryFilterFirst", new { Filter = Is("Name", "welcome") })).Ok()["Model"]["Subject"]);

            (await _hub.Run("MailTemplates.Delete", new { Id = id })).Ok();
            Assert.True((await _hub.Run("MailTemplates.QueryFilterSingle", new { Filter = Is("Name", "welcome"), Default = true })).Ok()["Model"].Type == JTokenType.Null);
            (await _hub.Run("MailTemplates.QueryFilterSingle", new { Filter = Is("Name", "welcome") })).IsError("EntityNotFound");
        }

        [Fact]
        public async Task SchedulerJobIsFoundByName()
        {
            await Add("SchedulerJob", new { Name = "system/Проверка", Process = "System.Mail.Execute", Enabled = true, Retry = new { Attempts = 3 } });

            var job = (await _hub.Run("SchedulerJobs.QueryFilterSingle", new { Filter = Is("Name", "system/Проверка") })).Ok()["Model"];
            Assert.Equal("System.Mail.Execute", (string)job["Process"]);
            Assert.Equal(3, (int)job["Retry"]["Attempts"]);
            Assert.Equal("crud_job", (string)(await _hub.Run("SchedulerJobs.Config {}")).Ok()["Table"]);
        }

        [Fact]
        public async Task MailLogIsMarkedAndFoundByStatus()
        {
            var id = await Add("MailLog", new { To = "dev@hub.local", Subject = "Hi", Status = "queued", CreatedAt = DateTime.UtcNow });

            (await _hub.Run("MailLogs.Update", new { Model = new { Id = id, Status = "sent", MailId = "m-1" } })).Ok();
            var sent = (await _hub.Run("MailLogs.QueryFilterSingle", new { Filter = Both(Is("To", "dev@hub.local"), Is("Status", "sent")) })).Ok()["Model"];
            Assert.Equal("m-1", (string)sent["MailId"]);
            (await _hub.Run("MailLogs.Update", new { Model = new { Id = id, Status = "lost" } })).IsError("ValidationFailed");
        }

        [Fact]
        public async Task QueryPropertiesAnswersEachRowsKeyAndTheNamedProperties()
        {
            const long contour = 9100;
            foreach (var (title, status) in new[] { ("a", "in_progress"), ("b", "done"), ("c", "closed") })
                (await _hub.Run("Issues.Add", new { ProjectId = 1, Title = title, Kind = "feature", Status = status, ContourId = contour })).Ok();
            await using (var db = new NpgsqlConnection(_hub.Host.Settings.Database))
            {
                await db.OpenAsync();
                await new NpgsqlCommand("DELETE FROM artifacts WHERE project = 'WFM'; INSERT INTO artifacts (type_name, project, category, branch, origin, source_code, layer, modify_timestamp) VALUES " +
                    "('Hub.Tasks.Close', 'WFM', 'PROCESS', 'main', 'git', 'c', 'hub', now())", db).ExecuteNonQueryAsync();
            }

            var run = _hub.Host.Engine.Start(typeof(QueryPropertiesProbe), JObject.FromObject(new { ContourId = contour, Project = "WFM" }), null, false, null);
            var outcome = await run.Completion;
            Assert.True(outcome.Success, outcome.Error?.ToString());
            var issues = outcome.Result["Issues"].Select(i => (JObject)i).ToArray();
            Assert.Equal(new[] { "in_progress", "done" }, issues.Select(i => (string)i["Status"]));
            Assert.All(issues, i => Assert.Equal(new[] { "Id", "Status" }, i.Properties().Select(p => p.Name)));
            var artifact = (JObject)outcome.Result["Artifacts"].Single();
            Assert.Equal("hub", (string)artifact["Layer"]);
            Assert.Equal("Hub.Tasks.Close", (string)artifact["type_name"]);

            var unknown = await Assert.ThrowsAsync<SAL.Abstractions.SALCommandException>(() => _hub.Host.Models.GetService("Issue").ExecuteAsync("QueryProperties", JObject.FromObject(new { Properties = new[] { "Owner" } })));
            Assert.Equal("ValidationFailed", unknown.Code);
        }
    }
}
