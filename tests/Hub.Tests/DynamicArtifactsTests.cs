using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The contour's artifacts that Dynamic.* writes, as the processes reading the artifacts table see them.</summary>
    [Collection("hub")]
    public class DynamicArtifactsTests
    {
        private readonly HubFixture _hub;

        public DynamicArtifactsTests(HubFixture hub) => _hub = hub;

        [Fact]
        public async Task EventCatalogDraftIsSeenWhereTheArtifactsAreReadAndRemovedWithTheEvent()
        {
            var name = $"Dy.Paid{Guid.NewGuid():N}";
            (await _hub.Run("System.Event.Upsert", new { Name = name, Description = "paid", Exposure = "Both", Properties = new[] { new { Name = "OrderId", Type = "long" } }, Layer = "app" })).Ok();

            var item = (await _hub.Run("System.Artifacts.GetStates", new { Project = "EVENT", Search = name })).Ok()["Projects"].Single()["Items"].Single();
            Assert.Equal(("CATALOG", "app", "draft-only"), ((string)item["Category"], (string)item["Layer"], (string)item["Status"]));

            var removed = (await _hub.Run("System.Event.Remove", new { Name = name })).Ok();
            Assert.True((bool)removed["CatalogDraftDeleted"]);
            Assert.Empty((await _hub.Run("System.Artifacts.GetStates", new { Project = "EVENT", Search = name })).Ok()["Projects"]);
        }
    }
}
