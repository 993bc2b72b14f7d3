using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The commands of the server, contour, adapter and artifact models through the host's dispatch.</summary>
    [Collection("hub")]
    public class ServerModelsTests
    {
        private readonly HubFixture _hub;

        public ServerModelsTests(HubFixture hub)
        {
            _hub = hub;
        }

        private static object Is(string name, object value, string type = "string") => new { Name = name, Type = type, Compare = "Equal", Value = value };

        [Fact]
        public async Task ServerIsAddedUpdatedFoundAndDeleted()
        {
            await _hub.Run("Servers.DeleteAll");
            var id = (long)(await _hub.Run("Servers.Add {\"Name\":\"s1\",\"Address\":\"10.1.1.1\"}")).Ok()["Found"]["Id"];
            (await _hub.Run("Servers.Update", new { Model = new { Id = id, Description = "main" } })).Ok();

            var found = (await _hub.Run("Servers.QueryFilterSingle", new { Filter = Is("Description", "main") })).Ok();
            Assert.Equal("10.1.1.1", (string)found["Found"]["Address"]);

            (await _hub.Run("Servers.Delete", new { Id = id })).Ok();
            (await _hub.Run("Servers.Get", new { Id = id })).IsError("EntityNotFound");
        }
    }
}
