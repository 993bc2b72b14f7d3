/*
 * Runs add, filter, update, read and delete for the platform's own registries through Run: back,
 * front and event process handlers, events, CRUD models and scheduler attempts. Each test first
 * empties its table with DeleteAll, so its counts are exact. The scheduler-attempt test writes
 * rows straight into crud_attempt with Npgsql. Answer keys differ by model (Model/Models with
 * TotalCount, Result with Total, Property with Data), and each test reads the keys its model uses.
 * The last test checks that rows breaking a model's rules are refused with ValidationFailed.
 */
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The platform's own models (handlers, events, CRUD models, scheduler attempts) through the host's dispatch.</summary>
    [Collection("hub")]
    public class SystemModelsTests
    {
        private readonly HubFixture _hub;

        public SystemModelsTests(HubFixture hub)
        {
            _hub = hub;
        }

        /// <summary>
        /// This Is takes the comparison before the value, unlike ServerModelsTests' helper. The
        /// type defaults to string.
        /// </summary>
        private static object Is(string name, string compare, object value, string type = "string") => new { Name = name, Type = type, Compare = compare, Value = value };

        [Fact]
        public async Task BackProcessHandlerIsAddedFoundUpdatedAndDeleted()
        {
            (await _hub.Run("BackProcessHandlers.DeleteAll {}")).Ok();
            // The DTO is kept as a JArray so the stored copy can be compared with
            // JToken.DeepEquals.
            var dto = JArray.Parse("[{\"Name\":\"Name\",\"Type\":\"string\",\"IsRequired\":true}]");
            var id = (long)(await _hub.Run("BackProcessHandlers.Add", new
            {
                Layer = "hub", ServiceType = "Hub.Projects", CommandName = "Hub.Projects.Add", ProcessName = "Hub.Projects.Add",
                HandlerType = "Async", SaveCompleted = true, SaveManual = false, CommandDto = dto
            })).Ok()["Model"]["Id"];

            // StartsWith "Hub.Proj" matches the one row, whose CommandName is Hub.Projects.Add.
            var found = (await _hub.Run("BackProcessHandlers.QueryFilter", new { Filter = Is("CommandName", "StartsWith", "Hub.Proj") })).Ok();
            Assert.Equal(id, (long)found["Models"].Single()["Id"]);
            (await _hub.Run("BackProcessHandlers.Update", new { Model = new { Id = id, Priority = 5 } })).Ok();
            // The Update sent only Priority. CommandDto comes back deep-equal, so the fields left
            // out were kept.
            var read = (await _hub.Run("BackProcessHandlers.Get", new { Id = id })).Ok()["Model"];
            Assert.Equal(5, (int)read["Priority"]);
            Assert.True(JToken.DeepEquals(dto, read["CommandDto"]));

            (await _hub.Run("BackProcessHandlers.Delete", new { Id = id })).Ok();
            (await _hub.Run("BackProcessHandlers.Get", new { Id = id })).IsError("EntityNotFound");
        }

        [Fact]
        public async Task EventIsAddedFoundUpdatedAndDeleted()
        {
            (await _hub.Run("Events.DeleteAll {}")).Ok();
            (await _hub.Run("Events.AddList", new
            {
                Models = new[]
                {
                    new { Name = "Hub.Releases.Conflict.Resolved", Description = "resolved", Properties = new[] { new { Name = "ReleaseId", Type = "long" } }, Exposure = "Back", Layer = "hub" },
                    new { Name = "Hub.Tasks.Closed", Description = "closed", Properties = new[] { new { Name = "TaskId", Type = "long" } }, Exposure = "Both", Layer = "hub" }
                }
            })).Ok();

            // Contains "Conflict" matches only the first of the two events. Its Properties array
            // comes back with ReleaseId first.
            var resolved = (await _hub.Run("Events.QueryFilterSingle", new { Filter = Is("Name", "Contains", "Conflict") })).Ok()["Model"];
            Assert.Equal("ReleaseId", (string)resolved["Properties"][0]["Name"]);
            (await _hub.Run("Events.Update", new { Model = new { Id = (long)resolved["Id"], Exposure = "Front" } })).Ok();
            // An In condition takes an array, typed string[]. After the update, only the resolved
            // event has Exposure Front.
            var front = (await _hub.Run("Events.QueryFilter", new { Filter = Is("Exposure", "In", new[] { "Front" }, "string[]") })).Ok();
            Assert.Equal("Hub.Releases.Conflict.Resolved", (string)front["Models"].Single()["Name"]);

            (await _hub.Run("Events.Delete", new { Id = (long)resolved["Id"] })).Ok();
            // Two events were added and one deleted, so TotalCount is 1. An empty body means no
            // filter.
            Assert.Equal(1, (int)(await _hub.Run("Events.QueryFilter {}")).Ok()["TotalCount"]);
        }

        [Fact]
        public async Task EventProcessHandlerIsFoundByItsJsonFilter()
        {
            (await _hub.Run("EventProcessHandlers.DeleteAll {}")).Ok();
            // Both handlers listen to the same event and differ only by their JSON Filter. The
            // first also holds Layer.
            foreach (var (process, filter) in new[] { ("Hub.Releases.Build", "{\"Status\":\"open\",\"Layer\":\"hub\"}"), ("Hub.Tasks.Close", "{\"Status\":\"closed\"}") })
                (await _hub.Run("EventProcessHandlers.Add", new { Layer = "hub", Event = "Hub.Tasks.Changed", ProcessName = process, Filter = JObject.Parse(filter), SaveCompleted = true, SaveManual = false })).Ok();

            // JsonIn with Status open matches the handler whose Filter contains that pair, even
            // though it also holds Layer. The other handler's Status is closed. This model answers
            // lists under Result.
            var open = (await _hub.Run("EventProcessHandlers.QueryFilter", new { Filter = Is("Filter", "JsonIn", new { Status = "open" }) })).Ok();
            var handler = open["Result"].Single();
            Assert.Equal("Hub.Releases.Build", (string)handler["ProcessName"]);
            Assert.Equal("hub", (string)handler["Filter"]["Layer"]);

            (await _hub.Run("EventProcessHandlers.Update", new { Model = new { Id = (long)handler["Id"], Filter = new { Status = "closed" } } })).Ok();
            // After the update both handlers hold Status closed, so Total counts 2.
            Assert.Equal(2, (int)(await _hub.Run("EventProcessHandlers.QueryFilter", new { Filter = Is("Filter", "JsonIn", new { Status = "closed" }) })).Ok()["Total"]);
            (await _hub.Run("EventProcessHandlers.DeleteList", new { Ids = new[] { (long)handler["Id"] } })).Ok();
            // DeleteList takes an array of Ids. Removing one of the two leaves a single row.
            Assert.Single((await _hub.Run("EventProcessHandlers.GetAll {}")).Ok()["Result"]);
        }

        [Fact]
        public async Task FrontProcessHandlerIsAddedFoundUpdatedAndDeleted()
        {
            (await _hub.Run("FrontProcessHandlers.DeleteAll {}")).Ok();
            // Rows come back under Property, and query lists under Data. The first handler has
            // ApiVersion V1, Channels and ErrorsDto. The second has none of them.
            var added = (await _hub.Run("FrontProcessHandlers.AddList", new
            {
                Models = new object[]
                {
                    new { Layer = "hub", Method = "Hub.Projects.Add", ApiVersion = "V1", ProcessName = "Hub.Projects.Add", HandlerType = "Execute", SaveCompleted = true, SaveManual = false, Channels = new { Web = true }, ErrorsDto = new[] { new { Code = "NameAlreadyExists" } } },
                    new { Layer = "hub", Method = "Hub.Releases.Build", ProcessName = "Hub.Releases.Build", HandlerType = "Async", SaveCompleted = true, SaveManual = false }
                }
            })).Ok()["Property"];

            // Of the two handlers, only the second is Async.
            var async = (await _hub.Run("FrontProcessHandlers.QueryFilter", new { Filter = Is("HandlerType", "Equal", "Async") })).Ok();
            Assert.Equal("Hub.Releases.Build", (string)async["Data"].Single()["Method"]);
            // Index 0 of the AddList answer is taken as the first handler, whose Channels and
            // ErrorsDto are checked after the update.
            var id = (long)added[0]["Id"];
            (await _hub.Run("FrontProcessHandlers.Update", new { Model = new { Id = id, Priority = 2 } })).Ok();
            // Priority changed, while the nested Channels object and the ErrorsDto array were
            // kept.
            var read = (await _hub.Run("FrontProcessHandlers.Get", new { Id = id })).Ok()["Property"];
            Assert.Equal(2, (int)read["Priority"]);
            Assert.True((bool)read["Channels"]["Web"]);
            Assert.Equal("NameAlreadyExists", (string)read["ErrorsDto"].Single()["Code"]);

            (await _hub.Run("FrontProcessHandlers.Delete", new { Id = id })).Ok();
            Assert.Single((await _hub.Run("FrontProcessHandlers.GetAll {}")).Ok()["Property"]);
        }

        [Fact]
        public async Task CrudModelIsAddedReadAndDeleted()
        {
            (await _hub.Run("CRUDModels.DeleteAll {}")).Ok();
            var id = (long)(await _hub.Run("CRUDModels.Add", new
            {
                Layer = "hub", Name = "Thing", Table = "hub.things", ServiceType = "Things", Type = "Simple", KeyName = "Id", KeyType = "long",
                Identity = true, Properties = new[] { new { Name = "Name", Type = "string" } }, Handlers = new[] { "Add", "Get" }
            })).Ok()["Model"]["Id"];

            // GetList takes an array of Ids and answers under Models. Handlers reads back as the
            // string array that was stored.
            var read = (await _hub.Run("CRUDModels.GetList", new { Ids = new[] { id } })).Ok()["Models"].Single();
            Assert.Equal(new[] { "Add", "Get" }, read["Handlers"].Select(h => (string)h));

            (await _hub.Run("CRUDModels.Delete", new { Id = id })).Ok();
            // The table was emptied at the start, then one row added and deleted, so none remain.
            Assert.Empty((await _hub.Run("CRUDModels.GetAll {}")).Ok()["Models"]);
        }

        [Fact]
        public async Task SchedulerAttemptsOfARunAreRead()
        {
            // crud_attempt is written directly. Run 7 gets a failed attempt 1 and a succeeded
            // attempt 2, and run 8 one running attempt. The DELETE first keeps rows from earlier
            // tests out.
            await using (var db = new NpgsqlConnection(_hub.Host.Settings.Database))
            {
                await db.OpenAsync();
                await new NpgsqlCommand("DELETE FROM crud_attempt; INSERT INTO crud_attempt (run_id, number, started_at, status, error) VALUES " +
                                        "(7, 1, now(), 'failed', '{\"Code\":\"Timeout\"}'), (7, 2, now(), 'succeeded', NULL), (8, 1, now(), 'running', NULL)", db).ExecuteNonQueryAsync();
            }

            // The filter is on Run_Id, typed long. Ordering by Number descending puts attempt 2
            // (succeeded) before attempt 1 (failed), so Models[1] below is the failed one.
            var run = (await _hub.Run("SchedulerAttempts.QueryFilter", new { Filter = Is("Run_Id", "Equal", 7, "long"), OrderBy = new { Name = "Number", Desc = true } })).Ok();
            Assert.Equal(new[] { "succeeded", "failed" }, run["Models"].Select(a => (string)a["Status"]));
            var failed = (await _hub.Run("SchedulerAttempts.Get", new { Id = (long)run["Models"][1]["Id"] })).Ok()["Model"];
            // The JSON error column comes back as an object, so its Code can be read directly.
            Assert.Equal("Timeout", (string)failed["Error"]["Code"]);
        }

        /// <summary>
        /// Each Add breaks a single rule: an Exposure other than Back, Both or Front; a CommandName
        /// ending in a dot; an ApiVersion in lower case where V1 is accepted elsewhere. Each is
        /// answered with ValidationFailed.
        /// </summary>
        [Fact]
        public async Task RowsAgainstTheirModelsRulesAreRefused()
        {
            (await _hub.Run("Events.Add", new { Name = "E", Description = "d", Properties = new object[0], Exposure = "Sideways", Layer = "hub" })).IsError("ValidationFailed");
            (await _hub.Run("BackProcessHandlers.Add", new
            {
                Layer = "hub", ServiceType = "Hub.Projects", CommandName = "Hub.Projects.", ProcessName = "P", HandlerType = "Async", SaveCompleted = true, SaveManual = false
            })).IsError("ValidationFailed");
            (await _hub.Run("FrontProcessHandlers.Add", new
            {
                Layer = "hub", Method = "Hub.Projects.Add", ApiVersion = "v1", ProcessName = "P", HandlerType = "Execute", SaveCompleted = true, SaveManual = false
            })).IsError("ValidationFailed");
        }
    }
}
