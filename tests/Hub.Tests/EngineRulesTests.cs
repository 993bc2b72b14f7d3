using Newtonsoft.Json.Linq;
using Xunit;

namespace Hub.Tests
{
    /// <summary>The process engine's rules that the processes' commands rest on, seen from the host's dispatch.</summary>
    [Collection("hub")]
    public class EngineRulesTests
    {
        private readonly HubFixture _hub;

        public EngineRulesTests(HubFixture hub)
        {
            _hub = hub;
            _hub.Run("ELTATIX.Start {\"Process\":\"System.Bench.Cleanup\"}").Wait();
            _hub.Host.Engine.Idle().Wait();
        }

        [Fact]
        public async Task FailedStageWithoutErrorStageEndsTheProcessWithItsError()
        {
            // the child's QueryFilterFirst (no Default) finds no record, and that stage has no error stage
            (await _hub.RunToEnd("ELTATIX.Start {\"Process\":\"System.Bench.Child\",\"InitObject\":{\"Id\":987654}}")).IsError("EntityNotFound");
        }

        [Fact]
        public async Task InitObjectMissingARequiredPropertyIsRefusedBeforeAnyStage()
        {
            (await _hub.Run("System.Bench.Flow {\"Tag\":\"bare\",\"Seq\":1}")).IsError("ValidationFailed");

            var left = (await _hub.Run("System.CRUD.Models.Action {\"Model\":\"BenchRecord\",\"Action\":\"QueryFilter\",\"Data\":{}}")).Ok();
            Assert.Equal(0, (int)left["TotalCount"]);
        }
    }
}
