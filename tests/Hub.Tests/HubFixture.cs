using Hub.Host;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hub.Tests
{
    /// <summary>The program's host, started once against the throwaway database that tests/run names.</summary>
    public class HubFixture : IDisposable
    {
        public HubFixture()
        {
            // TextWriter.Null discards the host's own console output. Tests read answers only from
            // what Run returns.
            Host = new HubHost(HubSettings.Load(), TextWriter.Null);
        }

        public HubHost Host { get; }

        /// <summary>Types one line at the host, as a user does, and reads back what it prints.</summary>
        public async Task<JObject> Run(string line) => JObject.Parse(await Host.Run(line));

        /// <summary>
        /// The body is serialized with Formatting.None so that the command and its JSON stay on the
        /// one line the host reads.
        /// </summary>
        public Task<JObject> Run(string command, object body) => Run(command + " " + JObject.FromObject(body).ToString(Newtonsoft.Json.Formatting.None));

        public void Dispose() => Host.Dispose();
    }

    /// <summary>
    /// Every class in the "hub" collection shares this one host. With parallelization off, no two
    /// tests touch the database at once.
    /// </summary>
    [CollectionDefinition("hub")]
    public class HubCollection : ICollectionFixture<HubFixture>
    {
    }

    public static class Assertions
    {
        /// <summary>
        /// The null-conditional read makes an answer without Error fail the assertion, with the
        /// whole answer printed, instead of throwing.
        /// </summary>
        public static void IsError(this JObject answer, string code) =>
            Assert.True((string)answer["Error"]?["Code"] == code, $"expected error {code}, got {answer}");

        public static JObject Ok(this JObject answer)
        {
            // The answer is returned so a call can chain straight into its result keys.
            Assert.True(answer["Error"] == null, $"expected a result, got {answer}");
            return answer;
        }
    }
}
