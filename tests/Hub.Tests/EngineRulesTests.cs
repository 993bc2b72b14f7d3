/*
 * Checks three engine behaviours that processes depend on, each through a command whose outcome
 * shows the rule: an error stage replacing a child's error code, a version check on update, and a
 * sub-stage that runs a child process and passes its error up. Before each test the constructor
 * starts the System.Bench.Cleanup process and waits until the engine is idle, so that cleanup has
 * finished before the test body runs.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The process engine's rules that the processes' commands rest on, seen from the host's dispatch.</summary>
    [Collection("hub")]
    public class EngineRulesTests
    {
        private readonly HubFixture _hub;

        public EngineRulesTests(HubFixture hub)
        {
            _hub = hub;
            _hub.Run("ELTATIX.Start {\"Process\":\"System.Bench.Cleanup\"}").Wait();
            // Waiting on Idle after the start keeps the cleanup from still running while the test
            // writes rows.
            _hub.Host.Engine.Idle().Wait();
        }

        [Fact]
        public async Task ErrorStageTurnsTheStageErrorIntoTheProcessOwnCode()
        {
            // The layer only provides a valid LayerId; the failure comes from the project id,
            // which does not exist.
            var layer = (await _hub.Run("Hub.Layers.Add {\"Name\":\"lonely\",\"Type\":\"multiple\",\"Repo\":\"/srv/git/lonely.git\"}")).Ok()["LayerId"];

            // the project's CRUDGet fails with EntityNotFound; its error stage answers ProjectNotFound
            (await _hub.Run("Hub.Projects.Layers.Add", new { ProjectId = 987654, LayerId = (long)layer })).IsError("ProjectNotFound");
        }

        [Fact]
        public async Task UpdateExpectingAVersionTheRowNoLongerHasWritesNothing()
        {
            var project = (long)(await _hub.Run("Projects.Add {\"Name\":\"tasks\"}")).Ok()["Result"]["Id"];
            // Issues answers under a single property, read by position with Properties().First()
            // instead of by key.
            var issue = (long)(await _hub.Run("Issues.Add", new { ProjectId = project, Title = "first", Kind = "feature", Status = "open" })).Ok().Properties().First().Value["Id"];
            // RowVersion is returned only when WithVersion is asked; the first update with it
            // succeeds and moves the row on, so the second update, sending the same version, is
            // refused.
            var version = (long)(await _hub.Run("Issues.Get", new { Id = issue, WithVersion = true })).Ok().Properties().First().Value["RowVersion"];
            (await _hub.RunToEnd("Hub.Tasks.Update", new { Id = issue, ExpectedVersion = version, Title = "second" })).Ok();

            (await _hub.RunToEnd("Hub.Tasks.Update", new { Id = issue, ExpectedVersion = version, Title = "third" })).IsError("VersionConflict");

            // The refused update wrote nothing: the title stays "second" and the history holds
            // only the first change.
            Assert.Equal("second", (string)(await _hub.Run("Issues.Get", new { Id = issue })).Ok().Properties().First().Value["Title"]);
            var history = (await _hub.RunToEnd("Hub.Tasks.History.Get", new { IssueId = issue })).Ok()["Result"]["Rows"];
            Assert.Equal("second", (string)history.Single()["NewValue"]);
        }

        [Fact]
        public async Task SubStageRunsTheChildFoundByItsTypesAndPassesItsErrorUp()
        {
            var project = (long)(await _hub.Run("Projects.Add {\"Name\":\"shop\"}")).Ok()["Result"]["Id"];
            var server = (long)(await _hub.Run("Servers.Add {\"Name\":\"edge\",\"Address\":\"10.0.0.3\"}")).Ok().Properties().First().Value["Id"];
            // The same contour body is sent twice, before and after the project is linked to the
            // server.
            var contour = new { ServerId = server, ProjectId = project, Name = "dev", Domain = "dev.shop.local", Mode = "dynamic", Branch = "main" };

            // Hub.Common.Contours.Add, the child, refuses a project not deployed on the server
            (await _hub.Run("Hub.Servers.Projects.Contours.Add", contour)).IsError("ServerProjectMissing");

            (await _hub.Run("Hub.Servers.Projects.Add", new { ServerId = server, ProjectId = project })).Ok();
            // Once the link exists, the child accepts the contour and the new row starts in status
            // "creating".
            var added = (await _hub.Run("Hub.Servers.Projects.Contours.Add", contour)).Ok();

            var row = (await _hub.Run("Contours.Get", new { Id = (long)added["ContourId"] })).Ok().Properties().First().Value;
            Assert.Equal("creating", (string)row["Status"]);
        }
    }
}
