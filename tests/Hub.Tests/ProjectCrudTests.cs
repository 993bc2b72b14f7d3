/*
 * Checks that a project added through the hub's dispatch can be found again by a filtered query on
 * its name. The constructor empties the project table first. xUnit builds a new instance for every
 * test, so each test starts with no projects.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The Project model's commands through the host's dispatch.</summary>
    [Collection("hub")]
    public class ProjectCrudTests
    {
        private readonly HubFixture _hub;

        public ProjectCrudTests(HubFixture hub)
        {
            _hub = hub;
            // The constructor cannot await, so it blocks with Wait(). Emptying the table here is
            // what lets the test assert a TotalCount of exactly 1.
            _hub.Run("Projects.DeleteAll").Wait();
        }

        /// <summary>
        /// Builds the anonymous filter group that QueryFilter takes. Its conditions are joined by
        /// the named operator.
        /// </summary>
        private static object Where(string op, params object[] conditions) => new { Operator = op, Conditions = conditions };

        /// <summary>
        /// Builds one filter condition. Type defaults to "string", which suits name fields, while
        /// id fields elsewhere pass "long".
        /// </summary>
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
    }
}
