using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The processes that front handlers start and no file of the first commit held, typed at the host's dispatch.</summary>
    [Collection("hub")]
    public class WrittenProcessesTests
    {
        private readonly HubFixture _hub;

        public WrittenProcessesTests(HubFixture hub)
        {
            _hub = hub;
            foreach (var clear in new[] { "Projects.DeleteAll", "Servers.DeleteAll", "ServerProjects.DeleteAll", "Contours.DeleteAll", "ServerOperations.DeleteAll" })
                _hub.Run(clear).Wait();
        }

        private async Task<long> ServerAdd(string name) =>
            (long)(await _hub.Run("Hub.Servers.Add", new { Name = name, Address = "10.0.0.1" })).Ok()["ServerId"];

        [Fact]
        public async Task ServerNameIsTakenOnce()
        {
            await ServerAdd("node1");

            (await _hub.Run("Hub.Servers.Add {\"Name\":\"node1\",\"Address\":\"10.0.0.2\"}")).IsError("NameAlreadyExists");
        }

        [Fact]
        public async Task ServerIsAnsweredWithWhatItsAgentKnows()
        {
            var id = await ServerAdd("node1");

            var server = (await _hub.Run("Hub.Servers.Get", new { Id = id })).Ok()["Server"];
            Assert.Equal("node1", (string)server["Name"]);
            Assert.True((bool)server["AgentOnline"]);
            Assert.Empty(server["Agent"]["Contours"]);

            (await _hub.Run("Hub.Servers.Get {\"Id\":987654}")).IsError("ServerNotFound");
        }

        [Fact]
        public async Task ServersProjectsContoursAndOperationsAreListedByTheirServer()
        {
            var project = (long)(await _hub.Run("Projects.Add {\"Name\":\"hub\"}")).Ok()["Result"]["Id"];
            var other = (long)(await _hub.Run("Projects.Add {\"Name\":\"other\"}")).Ok()["Result"]["Id"];
            var server = await ServerAdd("node1");
            foreach (var linked in new[] { project, other })
                (await _hub.Run("Hub.Servers.Projects.Add", new { ServerId = server, ProjectId = linked })).Ok();
            var contour = (long)(await _hub.Run("Hub.Servers.Projects.Contours.Add", new { ServerId = server, ProjectId = project, Name = "dev", Domain = "dev.example.org", Mode = "dynamic", Branch = "dev" })).Ok()["ContourId"];
            foreach (var type in new[] { "first", "second" })
                (await _hub.Run("ServerOperations.Add", new { ServerId = server, ContourId = contour, Type = type, Status = "succeeded" })).Ok();

            var projects = (await _hub.Run("Hub.Servers.Projects.Query", new { ServerId = server })).Ok()["Projects"];
            Assert.Equal(new[] { "hub:1", "other:0" }, projects.Select(p => $"{p["Name"]}:{p["Contours"]}").OrderBy(p => p));

            var contours = (await _hub.Run("Hub.Servers.Projects.Contours.Query", new { ServerId = server, ProjectId = project })).Ok()["Contours"];
            Assert.Equal("dev", (string)contours.Single()["Name"]);
            Assert.Empty((await _hub.Run("Hub.Servers.Projects.Contours.Query", new { ServerId = server, ProjectId = other })).Ok()["Contours"]);

            var operations = (await _hub.Run("Hub.Servers.Projects.Contours.Operations.Query", new { ContourId = contour })).Ok()["Operations"];
            Assert.Equal(new[] { "second", "first" }, operations.Select(o => (string)o["Type"]));
        }
    }
}
