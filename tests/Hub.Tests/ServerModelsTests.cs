/*
 * Runs the add, query, update and delete commands of the server, server-operation, server-project,
 * contour, adapter and artifact models through the hub fixture. The tests also check the rules the
 * models enforce: allowed status and mode values, row versions, conditional updates, unique names
 * and missing rows. Answer shapes differ by model (Found, Model or Models; TotalCount or Total),
 * and each test reads the keys its own model uses. The artifact test writes its rows straight into
 * the table with Npgsql and then reads them back through the commands.
 */
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The commands of the server, contour, adapter and artifact models through the host's dispatch, and the rules they rest on.</summary>
    [Collection("hub")]
    public class ServerModelsTests
    {
        private readonly HubFixture _hub;

        public ServerModelsTests(HubFixture hub)
        {
            _hub = hub;
        }

        /// <summary>
        /// Builds one filter condition. Compare and type default to Equal and string, so most
        /// callers pass only a name and a value. The comparison comes before the type in the
        /// parameter list.
        /// </summary>
        private static object Is(string name, object value, string compare = "Equal", string type = "string") => new { Name = name, Type = type, Compare = compare, Value = value };

        [Fact]
        public async Task ServerIsAddedUpdatedFoundAndDeleted()
        {
            // Servers answers carry the row under Found, where the other models here use Model.
            await _hub.Run("Servers.DeleteAll");
            var id = (long)(await _hub.Run("Servers.Add {\"Name\":\"s1\",\"Address\":\"10.1.1.1\"}")).Ok()["Found"]["Id"];
            (await _hub.Run("Servers.Update", new { Model = new { Id = id, Description = "main" } })).Ok();

            // Description was set only by the Update, so finding the row by it shows the update
            // was stored. QueryFilterSingle expects exactly one match.
            var found = (await _hub.Run("Servers.QueryFilterSingle", new { Filter = Is("Description", "main") })).Ok();
            Assert.Equal("10.1.1.1", (string)found["Found"]["Address"]);

            (await _hub.Run("Servers.Delete", new { Id = id })).Ok();
            (await _hub.Run("Servers.Get", new { Id = id })).IsError("EntityNotFound");
        }

        [Fact]
        public async Task ServerOperationRefusesUnknownStatusAndStaleVersion()
        {
            (await _hub.Run("ServerOperations.Add", new { ServerId = 1, Type = "deploy", Status = "paused" })).IsError("ValidationFailed");
            // The Add just above is refused because its Status lies outside the accepted values.
            // This one uses an accepted value.
            var id = (long)(await _hub.Run("ServerOperations.Add", new { ServerId = 1, Type = "deploy", Status = "running" })).Ok()["Model"]["Id"];
            // WithVersion makes Get include RowVersion. Update takes that value back as
            // ExpectedVersion.
            var version = (long)(await _hub.Run("ServerOperations.Get", new { Id = id, WithVersion = true })).Ok()["Model"]["RowVersion"];

            (await _hub.Run("ServerOperations.Update", new { Model = new { Id = id, Status = "succeeded" }, ExpectedVersion = version })).Ok();
            (await _hub.Run("ServerOperations.Update", new { Model = new { Id = id, Status = "failed" }, ExpectedVersion = version })).IsError("VersionConflict");
            // The first update carried the version just read, succeeded and moved the version on.
            // The second update reused the same version, was refused with VersionConflict, and its
            // "failed" status never landed.
            Assert.Equal("succeeded", (string)(await _hub.Run("ServerOperations.Get", new { Id = id })).Ok()["Model"]["Status"]);
        }

        [Fact]
        public async Task ServerProjectsArePagedWithTheirTotal()
        {
            // The table is emptied first, so the three rows added next are the only ones counted.
            await _hub.Run("ServerProjects.DeleteAll");
            (await _hub.Run("ServerProjects.AddList", new { Models = new[] { new { ServerId = 5, ProjectId = 1 }, new { ServerId = 5, ProjectId = 2 }, new { ServerId = 6, ProjectId = 1 } } })).Ok();

            // Two of the three rows have ServerId 5. Ordered by ProjectId descending and limited
            // to one row, the page holds ProjectId 2, while TotalCount still counts both matches:
            // 2.
            var page = (await _hub.Run("ServerProjects.QueryFilter", new { Filter = Is("ServerId", 5, type: "long"), OrderBy = new { Name = "ProjectId", Desc = true }, Limit = 1 })).Ok();
            Assert.Equal(2, (int)page["TotalCount"]);
            Assert.Equal(2, (long)page["Models"].Single()["ProjectId"]);
        }

        [Fact]
        public async Task ContourUpdateWithConditionAppliesOnlyWhileItHolds()
        {
            var id = (long)(await _hub.Run("Contours.Add", new { ProjectId = 1, ServerId = 1, Name = "dev", Domain = "dev.local", Mode = "dynamic", Status = "creating" })).Ok()["Model"]["Id"];
            // The Filter sent with an Update acts as a condition on the row. The first update
            // finds the contour creating and sets it to running. The second update finds it
            // running, matches nothing, and is answered with LimitReached.
            var whileCreating = Is("Status", "creating");

            (await _hub.Run("Contours.Update", new { Model = new { Id = id, Status = "running" }, Filter = whileCreating })).Ok();
            (await _hub.Run("Contours.Update", new { Model = new { Id = id, Status = "stopped" }, Filter = whileCreating })).IsError("LimitReached");
            // The status stays running after the refused update. The Add that follows is refused
            // with ValidationFailed because its Mode, hybrid, is not one the model accepts.
            Assert.Equal("running", (string)(await _hub.Run("Contours.Get", new { Id = id })).Ok()["Model"]["Status"]);
            (await _hub.Run("Contours.Add", new { ProjectId = 1, ServerId = 1, Name = "x", Domain = "x", Mode = "hybrid", Status = "creating" })).IsError("ValidationFailed");
        }

        [Fact]
        public async Task AdapterImageKeepsItsRepositoriesAndUniqueName()
        {
            // The Guid makes the name unique for this run, so the first Add succeeds and the
            // second collides on the unique name.
            var image = new { Name = "img-" + Guid.NewGuid().ToString("N"), Project = "hub", Kind = "docker", Repositories = new[] { new { Id = 3, Path = "src" } } };
            var added = (await _hub.Run("AdapterImages.Add", image)).Ok()["Model"];
            // Repositories is stored with the row and comes back in the Add answer as an array of
            // objects.
            Assert.Equal("src", (string)added["Repositories"][0]["Path"]);

            (await _hub.Run("AdapterImages.Add", image)).IsError("UniqueViolation");
            (await _hub.Run("AdapterImages.Delete", new { Id = (long)added["Id"] })).Ok();
            (await _hub.Run("AdapterImages.Delete", new { Id = (long)added["Id"] })).IsError("EntityNotFound");
        }

        [Fact]
        public async Task AdapterImageBuildIsFoundByItsRefs()
        {
            var image = "reg/org/" + Guid.NewGuid().ToString("N");
            var id = (long)(await _hub.Run("AdapterImageBuilds.Add", new { Image = image, Status = "building", Refs = new[] { new { Type = "layer", Ref = "abc" } } })).Ok()["Model"]["Id"];
            (await _hub.Run("AdapterImageBuilds.Update", new { Model = new { Id = id, Status = "built", Version = "1.0.1" } })).Ok();

            // The Refs condition uses JsonIn typed JArray. The stored element also carries Type,
            // yet a pattern holding only Ref abc matches it. The image condition narrows the match
            // to this test's own build.
            var found = (await _hub.Run("AdapterImageBuilds.QueryFilter", new { Filter = new { Operator = "And", Conditions = new object[] { Is("Image", image), Is("Refs", new[] { new { Ref = "abc" } }, "JsonIn", "JArray") } } })).Ok();
            // This model reports its count under Total rather than TotalCount.
            Assert.Equal(1, (int)found["Total"]);
            // Only one row has this image, so QueryFilterFirst answers that row, carrying the
            // Version set by the Update.
            Assert.Equal("1.0.1", (string)(await _hub.Run("AdapterImageBuilds.QueryFilterFirst", new { Filter = Is("Image", image) })).Ok()["Model"]["Version"]);
            Assert.Equal("built", (string)(await _hub.Run("AdapterImageBuilds.Get", new { Id = id })).Ok()["Model"]["Status"]);
        }

        [Fact]
        public async Task AdapterRepositoriesAreAddedAndDeleted()
        {
            await _hub.Run("AdapterRepositories.DeleteAll");
            // AddList answers the added rows under Models, and their Ids feed the DeleteList
            // below. The following Add reuses the name core with another repo and is refused as a
            // unique violation.
            var added = (await _hub.Run("AdapterRepositories.AddList", new { Models = new[] { new { Name = "core", Repo = "/git/core.git", MainBranch = "main" }, new { Name = "web", Repo = "/git/web.git", MainBranch = "master" } } })).Ok();
            (await _hub.Run("AdapterRepositories.Add", new { Name = "core", Repo = "/git/other.git", MainBranch = "main" })).IsError("UniqueViolation");

            (await _hub.Run("AdapterRepositories.DeleteList", new { Ids = added["Models"].Select(m => (long)m["Id"]) })).Ok();
            (await _hub.Run("AdapterRepositories.Delete", new { Id = (long)added["Models"][0]["Id"] })).IsError("EntityNotFound");
        }

        [Fact]
        public async Task ArtifactsWrittenOutsideAreReadByTheirTextKey()
        {
            // Rows go straight into the artifacts table through Npgsql. The DELETE in the same
            // batch makes the later count of 2 exact.
            await using (var db = new NpgsqlConnection(_hub.Host.Settings.Database))
            {
                await db.OpenAsync();
                await new NpgsqlCommand("DELETE FROM artifacts; INSERT INTO artifacts (type_name, project, category, branch, origin, source_code, layer, modify_timestamp, logical_dependencies) VALUES " +
                    "('Process.A', 'hub', 'process', 'main', 'git', 'a', 'core', now(), '{\"Uses\":[\"Model.B\"]}'), ('Model.B', 'hub', 'model', 'main', 'git', 'b', 'web', now(), null)", db).ExecuteNonQueryAsync();
            }

            // Only Process.A starts with "Process.", so Single holds. Its logical_dependencies
            // JSON comes back as an object under Logical_Dependencies.
            var found = (await _hub.Run("Artifacts.QueryFilter", new { Filter = Is("type_name", "Process.", "StartsWith") })).Ok();
            Assert.Equal("Model.B", (string)found["Models"].Single()["Logical_Dependencies"]["Uses"][0]);
            // JsonIn with a JObject matches rows whose stored JSON contains the given object.
            // Model.B has null dependencies, so Process.A is the single match.
            var user = (await _hub.Run("Artifacts.QueryFilterSingle", new { Filter = Is("Logical_Dependencies", new { Uses = new[] { "Model.B" } }, "JsonIn", "JObject") })).Ok();
            Assert.Equal("Process.A", (string)user["Model"]["type_name"]);
            Assert.Equal(2, ((JArray)(await _hub.Run("Artifacts.GetAll")).Ok()["Models"]).Count);
        }
    }
}
