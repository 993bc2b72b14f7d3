using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The Project model's commands through the host's dispatch, and the CRUD rules they rest on.</summary>
    [Collection("hub")]
    public class ProjectCrudTests
    {
        private readonly HubFixture _hub;

        public ProjectCrudTests(HubFixture hub)
        {
            _hub = hub;
            _hub.Run("Projects.DeleteAll").Wait();
        }

        private static object Where(string op, params object[] conditions) => new { Operator = op, Conditions = conditions };

        private static object Is(string name, string compare, object value, string type = "string") => new { Name = name, Type = type, Compare = compare, Value = value };

        [Fact]
        public async Task AddedProjectIsReadBackByItsName()
        {
            var added = (await _hub.Run("Projects.Add {\"Name\":\"demo\",\"Description\":\"first\"}")).Ok();
            var found = (await _hub.Run("Projects.QueryFilter", new { Filter = Where("And", Is("Name", "Equal", "demo")) })).Ok();

            Assert.Equal(1, (int)found["TotalCount"]);
            var project = found["ResultList"][0];
            Assert.Equal((long)added["Result"]["Id"], (long)project["Id"]);
            Assert.Equal("first", (string)project["Description"]);
        }

        [Fact]
        public async Task FilterCombinesAndOrOverSeveralComparisons()
        {
            foreach (var name in new[] { "alpha", "alpine", "beta", "gamma" })
                (await _hub.Run("Projects.Add", new { Name = name, Description = name.Length.ToString() })).Ok();

            var filter = Where("Or",
                Where("And", Is("Name", "StartsWith", "al"), Is("Name", "NotEqual", "alpine")),
                Is("Name", "In", new[] { "gamma" }, "string[]"),
                Where("And", Is("Description", "Contains", "4"), Is("Name", "EndsWith", "ta")));
            var found = (await _hub.Run("Projects.QueryFilter", new { Filter = filter, OrderBy = new { Name = "Name", Desc = true } })).Ok();

            Assert.Equal(new[] { "gamma", "beta", "alpha" }, found["ResultList"].Select(p => (string)p["Name"]));
            Assert.Equal(3, (int)found["TotalCount"]);

            var page = (await _hub.Run("Projects.QueryFilter", new { Filter = filter, OrderBy = new { Name = "Name" }, Limit = 1, Offset = 1 })).Ok();
            Assert.Equal("beta", (string)page["ResultList"].Single()["Name"]);
            Assert.Equal(3, (int)page["TotalCount"]);
        }

        [Fact]
        public async Task ReturnPropertiesLimitWhatIsAnswered()
        {
            var added = (await _hub.Run("Projects.Add", new { Name = "slim", Description = "hidden", ReturnProperties = new[] { "Id", "Name" } })).Ok();

            Assert.Equal(new[] { "Id", "Name" }, ((JObject)added["Result"]).Properties().Select(p => p.Name).OrderBy(n => n));
        }

        [Fact]
        public async Task GetOfMissingIdAnswersEntityNotFound()
        {
            (await _hub.Run("Projects.Get {\"Id\":987654}")).IsError("EntityNotFound");
        }

        [Fact]
        public async Task SingleAndFirstAnswerNullOnlyWithDefault()
        {
            var none = new { Filter = Is("Name", "Equal", "nobody") };
            Assert.Equal(JTokenType.Null, (await _hub.Run("Projects.QueryFilterSingle", new { none.Filter, Default = true })).Ok()["Result"].Type);
            (await _hub.Run("Projects.QueryFilterSingle", none)).IsError("EntityNotFound");
            Assert.Equal(JTokenType.Null, (await _hub.Run("Projects.QueryFilterFirst", new { none.Filter, Default = true })).Ok()["Result"].Type);
            (await _hub.Run("Projects.QueryFilterFirst", none)).IsError("EntityNotFound");

            (await _hub.Run("Projects.Add", new { Name = "twin" })).Ok();
            (await _hub.Run("Projects.Add", new { Name = "twin" })).Ok();
            var twins = new { Filter = Is("Name", "Equal", "twin"), Default = true };
            (await _hub.Run("Projects.QueryFilterSingle", twins)).IsError("MultipleEntitiesFound");
            Assert.Equal("twin", (string)(await _hub.Run("Projects.QueryFilterFirst", twins)).Ok()["Result"]["Name"]);
        }

        [Fact]
        public async Task CommandWithoutRequiredPropertyIsRefused()
        {
            (await _hub.Run("Projects.Add {\"Description\":\"no name\"}")).IsError("ValidationFailed");
            Assert.Equal(0, (int)(await _hub.Run("Projects.QueryFilter {}")).Ok()["TotalCount"]);
        }
    }
}
