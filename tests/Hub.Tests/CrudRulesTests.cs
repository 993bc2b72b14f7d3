using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The CRUD rules the models' commands rest on: versions, conditional updates, increments, jsonb, filters.</summary>
    [Collection("hub")]
    public class CrudRulesTests
    {
        private readonly HubFixture _hub;

        public CrudRulesTests(HubFixture hub)
        {
            _hub = hub;
        }

        private static object Is(string name, string compare, object value, string type = "string") => new { Name = name, Type = type, Compare = compare, Value = value };

        private async Task<long> Version(string command, long id) => (long)(await _hub.Run(command, new { Id = id, WithVersion = true })).Ok()["Model"]["RowVersion"];

        [Fact]
        public async Task StaleVersionFailsUpdateAndUpdateListWithVersionConflict()
        {
            (await _hub.Run("Layers.DeleteAll {}")).Ok();
            var a = (long)(await _hub.Run("Layers.Add", new { Name = "a", Type = "unique", Repo = "a.git" })).Ok()["Model"]["Id"];
            var b = (long)(await _hub.Run("Layers.Add", new { Name = "b", Type = "unique", Repo = "b.git" })).Ok()["Model"]["Id"];
            var stale = await Version("Layers.Get", a);

            var updated = (await _hub.Run("Layers.Update", new { Model = new { Id = a, Description = "one" }, ExpectedVersion = stale, WithVersion = true })).Ok();
            var current = (long)updated["Model"]["RowVersion"];
            Assert.NotEqual(stale, current);
            (await _hub.Run("Layers.Update", new { Model = new { Id = a, Description = "two" }, ExpectedVersion = stale })).IsError("VersionConflict");

            var models = new[] { new { Id = b, Description = "both" }, new { Id = a, Description = "both" } };
            (await _hub.Run("Layers.UpdateList", new { Models = models, ExpectedVersions = new[] { await Version("Layers.Get", b), stale } })).IsError("VersionConflict");
            var kept = (await _hub.Run("Layers.GetList", new { Ids = new[] { a, b } })).Ok()["Models"];
            Assert.Equal(new[] { "one", null }, kept.Select(m => (string)m["Description"]));

            (await _hub.Run("Layers.UpdateList", new { Models = models, ExpectedVersions = new long?[] { null, current } })).Ok();
            Assert.Equal("both", (string)(await _hub.Run("Layers.Get", new { Id = b })).Ok()["Model"]["Description"]);
        }

        [Fact]
        public async Task ConditionalUpdateWritesOnlyARowItsFilterMatches()
        {
            (await _hub.Run("Snapshots.DeleteAll {}")).Ok();
            var id = (long)(await _hub.Run("Snapshots.Add", new { ServerId = 1, ProjectId = 1, ContourId = 1, Name = "s", Status = "creating" })).Ok()["Result"]["Id"];

            (await _hub.Run("Snapshots.Update", new { Model = new { Id = id, Status = "ready" }, Filter = Is("Status", "Equal", "failed") })).IsError("LimitReached");
            Assert.Equal("creating", (string)(await _hub.Run("Snapshots.Get", new { Id = id })).Ok()["Result"]["Status"]);

            (await _hub.Run("Snapshots.Update", new { Model = new { Id = id, Status = "ready" }, Filter = Is("Status", "Equal", "creating") })).Ok();
            Assert.Equal("ready", (string)(await _hub.Run("Snapshots.Get", new { Id = id })).Ok()["Result"]["Status"]);
        }

        [Fact]
        public async Task IncrementAddsToTheStoredValueBesideTheSetProperties()
        {
            (await _hub.Run("ReleaseInstalls.DeleteAll {}")).Ok();
            var id = (long)(await _hub.Run("ReleaseInstalls.Add", new { ReleaseId = 1, ContourId = 1, Status = "installing", Phase = 1 })).Ok()["Model"]["Id"];

            (await _hub.Run("ReleaseInstalls.Update", new { Model = new { Id = id, Status = "phase1_done" }, Increment = new { Phase = 1 } })).Ok();
            var install = (await _hub.Run("ReleaseInstalls.Update", new { Model = new { Id = id }, Increment = new { Phase = 2 } })).Ok()["Model"];

            Assert.Equal((4, "phase1_done"), ((int)install["Phase"], (string)install["Status"]));
        }

        [Fact]
        public async Task JsonbPropertiesRoundTrip()
        {
            (await _hub.Run("Releases.DeleteAll {}")).Ok();
            var core = JObject.Parse("{\"Image\":\"core:1.0\",\"Env\":{\"A\":\"1\",\"N\":null},\"Ports\":[80,443],\"Ok\":true}");
            var layers = JArray.Parse("[{\"Id\":1,\"Branch\":\"main\"},{\"Id\":2,\"Branch\":\"release/1\"}]");
            var branches = JArray.Parse("[{\"Repo\":\"r1\",\"Branch\":\"release/1.0\"}]");
            var added = JObject.Parse("{\"Repo\":\"r1\",\"Files\":[\"b.cs\"]}");
            var id = (long)(await _hub.Run("Releases.Add", new { ProjectId = 1, Version = "1.0", Branch = "r", Status = "building", Core = core, Layers = layers, Branches = branches, Conflict = added, Tasks = new JArray() })).Ok()["Model"]["Id"];

            var read = (await _hub.Run("Releases.Get", new { Id = id })).Ok()["Model"];
            Assert.True(JToken.DeepEquals(core, read["Core"]), read["Core"].ToString());
            Assert.True(JToken.DeepEquals(layers, read["Layers"]), read["Layers"].ToString());
            Assert.True(JToken.DeepEquals(branches, read["Branches"]) && JToken.DeepEquals(added, read["Conflict"]), read.ToString());
            Assert.Equal(JTokenType.Array, read["Tasks"].Type);

            var conflict = JObject.Parse("{\"Files\":[\"a.cs\"]}");
            (await _hub.Run("Releases.Update", new { Model = new { Id = id, Conflict = conflict, Status = "conflict" } })).Ok();
            read = (await _hub.Run("Releases.Get", new { Id = id })).Ok()["Model"];
            Assert.True(JToken.DeepEquals(conflict, read["Conflict"]) && JToken.DeepEquals(core, read["Core"]), read.ToString());
        }

        private async Task Seed()
        {
            (await _hub.Run("Snapshots.DeleteAll {}")).Ok();
            (await _hub.Run("Snapshots.AddList", new
            {
                Models = new object[]
                {
                    new { ServerId = 1, ProjectId = 1, ContourId = 1, Status = "ready", Name = "alpha-db", SizeBytes = 10, Kind = "manual", CreatedAt = "2025-01-01T00:00:00Z", Databases = new[] { "app", "auth" } },
                    new { ServerId = 1, ProjectId = 1, ContourId = 1, Status = "ready", Name = "beta_db", SizeBytes = 20, CreatedAt = "2025-02-01T00:00:00Z", Databases = new[] { "app" } },
                    new { ServerId = 1, ProjectId = 1, ContourId = 1, Status = "ready", Name = "Gamma%", SizeBytes = 30, Kind = "scheduled", CreatedAt = "2025-03-01T00:00:00Z" }
                }
            })).Ok();
        }

        private async Task<string[]> Names(object filter) =>
            (await _hub.Run("Snapshots.QueryFilter", new { Filter = filter, OrderBy = new { Name = "SizeBytes" } })).Ok()["Result"].Select(s => (string)s["Name"]).ToArray();

        private async Task Finds(object filter, params string[] names) => Assert.Equal(names, await Names(filter));

        [Fact]
        public async Task EqualityOrderAndBetweenCompareScalarsAndDates()
        {
            await Seed();
            await Finds(Is("SizeBytes", "Equal", 20, "long"), "beta_db");
            await Finds(Is("SizeBytes", "NotEqual", 20, "long"), "alpha-db", "Gamma%");
            await Finds(Is("Kind", "NotEqual", "manual"), "beta_db", "Gamma%");
            await Finds(Is("SizeBytes", "LessThan", 20, "long"), "alpha-db");
            await Finds(Is("SizeBytes", "LessThanOrEqual", 20, "long"), "alpha-db", "beta_db");
            await Finds(Is("SizeBytes", "GreaterThan", 20, "long"), "Gamma%");
            await Finds(Is("SizeBytes", "GreaterThanOrEqual", 20, "long"), "beta_db", "Gamma%");
            await Finds(Is("CreatedAt", "LessThan", "2025-02-15T00:00:00Z", "DateTime"), "alpha-db", "beta_db");
            await Finds(Is("SizeBytes", "Between", new[] { 15, 30 }, "long"), "beta_db", "Gamma%");
            await Finds(Is("CreatedAt", "NotBetween", new[] { "2025-01-15T00:00:00Z", "2025-02-15T00:00:00Z" }, "DateTime"), "alpha-db", "Gamma%");
        }

        [Fact]
        public async Task TextComparisonsTakeWildcardsLiterally()
        {
            await Seed();
            await Finds(Is("Name", "StartsWith", "alpha"), "alpha-db");
            await Finds(Is("Name", "Contains", "_"), "beta_db");
            await Finds(Is("Name", "EndsWith", "%"), "Gamma%");
            await Finds(Is("Name", "NotStartsWith", "alpha"), "beta_db", "Gamma%");
            await Finds(Is("Name", "NotContains", "db"), "Gamma%");
            await Finds(Is("Name", "NotEndsWith", "db"), "Gamma%");
            await Finds(Is("Name", "Regex", "^[ab]"), "alpha-db", "beta_db");
            await Finds(Is("Name", "NotRegex", "^[ab]"), "Gamma%");
            await Finds(Is("Name", "RegexCase", "^gamma"), "Gamma%");
            await Finds(Is("Name", "NotRegexCase", "^GAMMA|^ALPHA"), "beta_db");
        }

        [Fact]
        public async Task InNotInAndNullChecks()
        {
            await Seed();
            await Finds(Is("SizeBytes", "In", new[] { 10, 30 }, "long[]"), "alpha-db", "Gamma%");
            await Finds(Is("SizeBytes", "NotIn", new[] { 10, 30 }, "long[]"), "beta_db");
            await Finds(Is("SizeBytes", "In", new long[0], "long[]"));
            await Finds(Is("SizeBytes", "NotIn", new long[0], "long[]"), "alpha-db", "beta_db", "Gamma%");
            await Finds(Is("Kind", "In", new[] { "manual", "scheduled" }, "string[]"), "alpha-db", "Gamma%");
            await Finds(Is("Kind", "NotIn", new[] { "manual" }, "string[]"), "beta_db", "Gamma%");
            await Finds(Is("Kind", "IsNull", null), "beta_db");
            await Finds(Is("Databases", "IsNotNull", null), "alpha-db", "beta_db");
            await Finds(Is("Kind", "Equal", null), "beta_db");
        }

        [Fact]
        public async Task JsonComparisonsMatchJsonbContents()
        {
            await Seed();
            await Finds(Is("Databases", "JsonIn", new[] { "auth" }, "string[]"), "alpha-db");
            await Finds(Is("Databases", "JsonNotIn", new[] { "auth" }, "string[]"), "beta_db");
            await Finds(Is("Databases", "JsonWithin", new[] { "app", "auth", "logs" }, "string[]"), "alpha-db", "beta_db");
            await Finds(Is("Databases", "JsonPath", "$[*] ? (@ == \"auth\")"), "alpha-db");
            await Finds(Is("Databases", "JsonArrayIn", new[] { "auth", "logs" }, "string[]"), "alpha-db");
            await Finds(Is("Databases", "JsonArrayNotIn", new[] { "auth" }, "string[]"), "beta_db");
        }
    }
}
