/*
 * Checks each model's commands at the host's dispatch: add and add-list, get, filter queries,
 * partial update, delete, and the validation or uniqueness errors some models raise. Most tests
 * clear their table first, so counts are exact. The IssueHistory and IssueLink tests do not clear;
 * they key their rows on Environment.TickCount64 and filter by it. Each answer is read under the
 * key its model's commands use, which varies between models (Model, result, Value, model, Result),
 * as do the list and count keys.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>Each model's commands through the host's dispatch: add, read, filter, update, delete.</summary>
    [Collection("hub")]
    public class HubModelsTests
    {
        private readonly HubFixture _hub;

        public HubModelsTests(HubFixture hub)
        {
            _hub = hub;
        }

        /// <summary>
        /// One condition with no Type field; Is("Type", "unique") gives Name "Type", Compare
        /// "Equal", Value "unique".
        /// </summary>
        private static object Is(string name, object value, string compare = "Equal") => new { Name = name, Compare = compare, Value = value };

        [Fact]
        public async Task LayerCommandsAddReadFilterUpdateDelete()
        {
            (await _hub.Run("Layers.DeleteAll {}")).Ok();
            // Type is checked: "unique" and "multiple" are accepted and "other" fails with
            // ValidationFailed.
            var id = (long)(await _hub.Run("Layers.Add {\"Name\":\"core\",\"Type\":\"unique\",\"Repo\":\"/srv/core.git\"}")).Ok()["Model"]["Id"];
            (await _hub.Run("Layers.AddList", new { Models = new[] { new { Name = "ui", Type = "multiple", Repo = "ui.git" } } })).Ok();
            (await _hub.Run("Layers.Add {\"Name\":\"bad\",\"Type\":\"other\",\"Repo\":\"x\"}")).IsError("ValidationFailed");

            // Only "core" is unique, so the filter returns exactly one model.
            var found = (await _hub.Run("Layers.QueryFilter", new { Filter = Is("Type", "unique") })).Ok();
            Assert.Equal(id, (long)found["Models"].Single()["Id"]);
            (await _hub.Run("Layers.Update", new { Model = new { Id = id, Kind = "dynamic" } })).Ok();
            // The update sends only Id and Kind and sets Kind on the existing row.
            Assert.Equal("dynamic", (string)(await _hub.Run("Layers.Get", new { Id = id })).Ok()["Model"]["Kind"]);

            (await _hub.Run("Layers.Delete", new { Id = id })).Ok();
            // After the delete only "ui" remains, since "bad" was never added.
            Assert.Equal(new[] { "ui" }, (await _hub.Run("Layers.GetAll {}")).Ok()["Models"].Select(m => (string)m["Name"]));
        }

        [Fact]
        public async Task ProjectLayerCommandsAddReadFilterUpdateDelete()
        {
            (await _hub.Run("ProjectLayers.DeleteAll {}")).Ok();
            // Plain numbers are accepted as ProjectId and LayerId, with no referenced rows needed.
            var id = (long)(await _hub.Run("ProjectLayers.Add {\"ProjectId\":1,\"LayerId\":2}")).Ok()["Model"]["Id"];
            (await _hub.Run("ProjectLayers.AddList", new { Models = new[] { new { ProjectId = 1, LayerId = 3 }, new { ProjectId = 2, LayerId = 3 } } })).Ok();

            // ProjectId 1 has layers 2 and 3; ordering by LayerId descending puts 3 first.
            var first = (await _hub.Run("ProjectLayers.QueryFilterFirst", new { Filter = Is("ProjectId", 1), OrderBy = new { Name = "LayerId", Desc = true } })).Ok();
            Assert.Equal(3, (long)first["Model"]["LayerId"]);
            (await _hub.Run("ProjectLayers.Update", new { Model = new { Id = id, LayerId = 5 } })).Ok();
            // The partial update changes the first link's LayerId from 2 to 5.
            Assert.Equal(5, (long)(await _hub.Run("ProjectLayers.Get", new { Id = id })).Ok()["Model"]["LayerId"]);

            (await _hub.Run("ProjectLayers.Delete", new { Id = id })).Ok();
            // Three rows were added and one deleted, so Total is 2.
            Assert.Equal(2, (int)(await _hub.Run("ProjectLayers.QueryFilter {}")).Ok()["Total"]);
        }

        [Fact]
        public async Task ProjectRepositoryCommandsKeepOneLinkOfAPair()
        {
            (await _hub.Run("ProjectRepositories.DeleteAll {}")).Ok();
            // The pair (1, 2) may appear once: the repeated add fails with UniqueViolation, while
            // (2, 2) is accepted.
            var id = (long)(await _hub.Run("ProjectRepositories.Add {\"ProjectId\":1,\"RepositoryId\":2}")).Ok()["result"]["Id"];
            (await _hub.Run("ProjectRepositories.Add {\"ProjectId\":1,\"RepositoryId\":2}")).IsError("UniqueViolation");
            (await _hub.Run("ProjectRepositories.AddList", new { Models = new[] { new { ProjectId = 2, RepositoryId = 2 } } })).Ok();

            // ProjectId 1 has only its one link, so the single query finds it.
            var found = (await _hub.Run("ProjectRepositories.QueryFilterSingle", new { Filter = Is("ProjectId", 1) })).Ok();
            Assert.Equal(id, (long)found["result"]["Id"]);
            (await _hub.Run("ProjectRepositories.Update", new { Model = new { Id = id, RepositoryId = 3 } })).Ok();
            // The update moves the link to RepositoryId 3, and a read shows it.
            Assert.Equal(3, (long)(await _hub.Run("ProjectRepositories.Get", new { Id = id })).Ok()["result"]["RepositoryId"]);

            (await _hub.Run("ProjectRepositories.DeleteList", new { Ids = new[] { id } })).Ok();
            // DeleteList removes the one id, leaving (2, 2), so total is 1.
            Assert.Equal(1, (int)(await _hub.Run("ProjectRepositories.QueryFilter {}")).Ok()["total"]);
        }

        [Fact]
        public async Task IssueCommandsAddReadFilterUpdateDelete()
        {
            (await _hub.Run("Issues.DeleteAll {}")).Ok();
            // Status is checked: "open" and "done" pass and "lost" fails with ValidationFailed.
            var id = (long)(await _hub.Run("Issues.Add {\"ProjectId\":1,\"Title\":\"crash\",\"Kind\":\"bug\",\"Status\":\"open\"}")).Ok()["result"]["Id"];
            (await _hub.Run("Issues.AddList", new { Models = new[] { new { ProjectId = 1, Title = "login", Kind = "feature", Status = "done" } } })).Ok();
            (await _hub.Run("Issues.Add {\"ProjectId\":1,\"Title\":\"x\",\"Kind\":\"bug\",\"Status\":\"lost\"}")).IsError("ValidationFailed");

            // Only the first issue is open; the listed one is done.
            Assert.Equal(id, (long)(await _hub.Run("Issues.QueryFilterSingle", new { Filter = Is("Status", "open") })).Ok()["result"]["Id"]);
            (await _hub.Run("Issues.Update", new { Model = new { Id = id, Status = "in_progress", Branch = "task-1" } })).Ok();
            var issue = (await _hub.Run("Issues.Get", new { Id = id })).Ok()["result"];
            // Updating Status and Branch leaves Title as it was.
            Assert.Equal(("in_progress", "crash"), ((string)issue["Status"], (string)issue["Title"]));

            (await _hub.Run("Issues.Delete", new { Id = id })).Ok();
            // After the delete one issue remains.
            Assert.Equal(1, (int)(await _hub.Run("Issues.QueryFilter {}")).Ok()["total"]);
        }

        [Fact]
        public async Task IssueHistoryCommandsAddReadFilterOnly()
        {
            // The tick count serves as an IssueId unique to this run, so the filter below finds
            // only these rows without clearing the table.
            var issue = Environment.TickCount64;
            var id = (long)(await _hub.Run("IssueHistory.Add", new { IssueId = issue, At = "2025-01-02T03:04:05Z", GroupId = "g1", Kind = "state", NewValue = "done" })).Ok()["Value"]["Id"];
            (await _hub.Run("IssueHistory.AddList", new { Models = new[] { new { IssueId = issue, At = "2025-01-03T00:00:00Z", GroupId = "g2", Kind = "comment" } } })).Ok();

            // Ordered by At descending, the later "comment" row comes before the "state" row.
            var found = (await _hub.Run("IssueHistory.QueryFilter", new { Filter = Is("IssueId", issue), OrderBy = new { Name = "At", Desc = true } })).Ok();
            Assert.Equal(new[] { "comment", "state" }, found["Models"].Select(m => (string)m["Kind"]));
            Assert.Equal("done", (string)(await _hub.Run("IssueHistory.Get", new { Id = id })).Ok()["Value"]["NewValue"]);
            // Config answers the service's type name.
            Assert.Equal("IssueHistory", (string)(await _hub.Run("IssueHistory.Config {}")).Ok()["ServiceType"]);
        }

        [Fact]
        public async Task IssueLinkCommandsLinkTwoIssuesOnce()
        {
            var from = Environment.TickCount64;
            // Links are unique per FromId and ToId: a second add for the same pair fails even with
            // another Kind.
            var id = (long)(await _hub.Run("IssueLink.Add", new { FromId = from, ToId = from + 1, Kind = "depends_on" })).Ok()["model"]["Id"];
            (await _hub.Run("IssueLink.Add", new { FromId = from, ToId = from + 1, Kind = "relates" })).IsError("UniqueViolation");

            var found = (await _hub.Run("IssueLink.QueryFilterSingle", new { Filter = Is("FromId", from) })).Ok();
            Assert.Equal("depends_on", (string)found["model"]["Kind"]);
            // The read returns the stored ToId, from + 1.
            Assert.Equal(from + 1, (long)(await _hub.Run("IssueLink.Get", new { Id = id })).Ok()["model"]["ToId"]);

            (await _hub.Run("IssueLink.Delete", new { Id = id })).Ok();
            // After the delete no link from this FromId remains, so count is 0.
            Assert.Equal(0, (int)(await _hub.Run("IssueLink.QueryFilter", new { Filter = Is("FromId", from) })).Ok()["count"]);
        }

        [Fact]
        public async Task ReleaseCommandsAddReadFilterUpdateDelete()
        {
            (await _hub.Run("Releases.DeleteAll {}")).Ok();
            // Branches and Conflict are nested values and come back with the same structure.
            var added = (await _hub.Run("Releases.Add", new { ProjectId = 1, Version = "1.0.0", Branch = "release/1.0.0", Status = "building", Branches = new[] { new { Repo = "r1", Branch = "release/1.0.0" } }, Conflict = new { Repo = "r1" } })).Ok()["Model"];
            var id = (long)added["Id"];
            Assert.Equal(("release/1.0.0", "r1"), ((string)added["Branches"].Single()["Branch"], (string)added["Conflict"]["Repo"]));
            (await _hub.Run("Releases.AddList", new { Models = new[] { new { ProjectId = 2, Version = "2.0.0", Branch = "release/2.0.0", Status = "built", Branches = new[] { new { Repo = "r1", Branch = "release/2.0.0" } }, Conflict = new { Repo = "r1" } } } })).Ok();

            var found = (await _hub.Run("Releases.QueryFilter", new { Filter = Is("ProjectId", 1) })).Ok();
            // ProjectId 1 has one release, so TotalCount is 1.
            Assert.Equal((id, 1), ((long)found["Models"].Single()["Id"], (int)found["TotalCount"]));
            (await _hub.Run("Releases.Update", new { Model = new { Id = id, Status = "failed", Failure = "build broke" } })).Ok();
            // Found by the updated status, the row also carries the Failure text set with it.
            Assert.Equal("build broke", (string)(await _hub.Run("Releases.QueryFilterFirst", new { Filter = Is("Status", "failed") })).Ok()["Model"]["Failure"]);

            (await _hub.Run("Releases.Delete", new { Id = id })).Ok();
            // Only the 2.0.0 release remains, its nested Branches and Conflict intact.
            var left = (await _hub.Run("Releases.GetAll {}")).Ok()["Models"].Single();
            Assert.Equal(("2.0.0", "release/2.0.0", "r1"), ((string)left["Version"], (string)left["Branches"].Single()["Branch"], (string)left["Conflict"]["Repo"]));
        }

        [Fact]
        public async Task ReleaseInstallCommandsAddReadFilterUpdateDelete()
        {
            (await _hub.Run("ReleaseInstalls.DeleteAll {}")).Ok();
            // ConfirmMode is sent only for this row; the add-list row leaves it out.
            var id = (long)(await _hub.Run("ReleaseInstalls.Add", new { ReleaseId = 1, ContourId = 2, Status = "installing", ConfirmMode = "manual" })).Ok()["Model"]["Id"];
            (await _hub.Run("ReleaseInstalls.AddList", new { Models = new[] { new { ReleaseId = 1, ContourId = 3, Status = "installed" } } })).Ok();

            var found = (await _hub.Run("ReleaseInstalls.QueryFilter", new { Filter = Is("ContourId", 2) })).Ok();
            // This model lists its rows under Items, with TotalCount 1 for ContourId 2.
            Assert.Equal((id, 1), ((long)found["Items"].Single()["Id"], (int)found["TotalCount"]));
            (await _hub.Run("ReleaseInstalls.Update", new { Model = new { Id = id, Status = "phase1_done", Phase = 1 } })).Ok();
            // The partial update sets Status and Phase.
            Assert.Equal("phase1_done", (string)(await _hub.Run("ReleaseInstalls.Get", new { Id = id })).Ok()["Model"]["Status"]);

            (await _hub.Run("ReleaseInstalls.Delete", new { Id = id })).Ok();
            // After the delete only the row for ContourId 3 remains.
            Assert.Equal(new[] { 3L }, (await _hub.Run("ReleaseInstalls.GetAll {}")).Ok()["Models"].Select(m => (long)m["ContourId"]));
        }

        [Fact]
        public async Task SnapshotCommandsAddReadFilterUpdateDelete()
        {
            (await _hub.Run("Snapshots.DeleteAll {}")).Ok();
            // The snapshot model answers its row under Result.
            var id = (long)(await _hub.Run("Snapshots.Add", new { ServerId = 1, ProjectId = 2, ContourId = 3, Name = "snap-1", Status = "creating" })).Ok()["Result"]["Id"];
            (await _hub.Run("Snapshots.AddList", new { Models = new[] { new { ServerId = 1, ProjectId = 2, ContourId = 4, Name = "snap-2", Status = "ready" } } })).Ok();

            var found = (await _hub.Run("Snapshots.QueryFilter", new { Filter = Is("ContourId", 3) })).Ok();
            // Lists also come under Result and the count under Total.
            Assert.Equal((id, 1), ((long)found["Result"].Single()["Id"], (int)found["Total"]));
            (await _hub.Run("Snapshots.Update", new { Model = new { Id = id, Status = "ready", SizeBytes = 4096 } })).Ok();
            // SizeBytes is set by the partial update and read back.
            Assert.Equal(4096, (long)(await _hub.Run("Snapshots.Get", new { Id = id })).Ok()["Result"]["SizeBytes"]);

            (await _hub.Run("Snapshots.Delete", new { Id = id })).Ok();
            // After the delete only "snap-2" remains.
            Assert.Equal(new[] { "snap-2" }, (await _hub.Run("Snapshots.GetAll {}")).Ok()["Result"].Select(m => (string)m["Name"]));
        }
    }
}
