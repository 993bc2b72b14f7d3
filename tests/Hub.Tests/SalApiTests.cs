/*
 * Drives the environment-value and CRUD-model commands through the shared hub fixture and checks
 * each answer. The constructor empties the environment values, so every test here starts its
 * counts from zero.
 */
using Xunit;

namespace Hub.Tests
{
    /// <summary>Commands served by handlers of the older SAL.API form ([SalCommandName], answers published through ISalClient).</summary>
    [Collection("hub")]
    public class SalApiTests
    {
        private readonly HubFixture _hub;

        /// <summary>
        /// xUnit builds a new instance of this class for each test, so the clearing runs before
        /// every test. Wait blocks on it because a constructor cannot await.
        /// </summary>
        public SalApiTests(HubFixture hub)
        {
            _hub = hub;
            _hub.Run("EnvironmentValues.DeleteAll").Wait();
        }

        /// <summary>
        /// Builds a filter with one Equal condition on Group, wrapped in an And group. The first
        /// test uses it to pick out the Mail rows.
        /// </summary>
        private static object GroupIs(string group) =>
            new { Operator = "And", Conditions = new[] { new { Name = "Group", Type = "string", Compare = "Equal", Value = group } } };

        [Fact]
        public async Task EnvironmentValuesAreAddedQueriedUpdatedAndDeleted()
        {
            // A command body can come in the same string as the command name, or as a separate
            // object as the next Add shows. Both forms are used here.
            var id = (long)(await _hub.Run("EnvironmentValues.Add {\"Group\":\"Mail\",\"Name\":\"SmtpHost\",\"Value\":\"localhost\"}")).Ok()["Model"]["Id"];
            (await _hub.Run("EnvironmentValues.Add", new { Group = "Contour", Name = "LastSync" })).Ok();

            // Two rows exist, one in Mail and one in Contour, so a count of 1 shows the Group
            // filter leaves the other out.
            var mail = (await _hub.Run("EnvironmentValues.QueryFilter", new { Filter = GroupIs("Mail") })).Ok();
            Assert.Equal(1, (int)mail["Count"]);
            Assert.Equal("SmtpHost", (string)mail["Models"][0]["Name"]);

            (await _hub.Run("EnvironmentValues.Update", new { Model = new { Id = id, Value = "smtp.local" } })).Ok();
            // The update sent only Id and Value. Group still reading Mail shows that fields left
            // out of an update are kept.
            var read = (await _hub.Run("EnvironmentValues.Get", new { Id = id })).Ok()["Model"];
            Assert.Equal("smtp.local", (string)read["Value"]);
            Assert.Equal("Mail", (string)read["Group"]);

            (await _hub.Run("EnvironmentValues.Delete", new { Id = id })).Ok();
            // After the Mail row is deleted, only the Contour row added above remains.
            Assert.Single((await _hub.Run("EnvironmentValues.GetAll")).Ok()["Models"]);
        }

        [Fact]
        public async Task CrudModelUpdateOfTheOlderFormReachesTheMainModel()
        {
            var id = (long)(await _hub.Run("CRUDModels.Add", new
            {
                Layer = "hub", Name = "Gadget", Table = "hub.gadgets", ServiceType = "Gadgets", Type = "Simple", KeyName = "Id", KeyType = "long",
                Identity = true, Properties = new[] { new { Name = "Name", Type = "string" } }, Handlers = new[] { "Add" }
            })).Ok()["Model"]["Id"];

            (await _hub.Run("CRUDModels.Update", new { Model = new { Id = id, Table = "hub.gadget", Handlers = new[] { "Add", "Get" } } })).Ok();

            // Table and Handlers both changed. Handlers reads back as the two names sent, not the
            // single one it was added with.
            var read = (await _hub.Run("CRUDModels.Get", new { Id = id })).Ok()["Model"];
            Assert.Equal("hub.gadget", (string)read["Table"]);
            Assert.Equal(new[] { "Add", "Get" }, read["Handlers"].Select(h => (string)h));
            (await _hub.Run("CRUDModels.Delete", new { Id = id })).Ok();
        }
    }
}
