// Stand-in for Portainer (a server that commands docker containers), which PortainerHelper reaches: an HTTP server on
// this machine (Portainer:Listen) with one endpoint whose containers are those the settings name (Portainer:Containers).
// It answers the endpoint and container lists, restarts (a restarted container's StartedAt moves) and the state
// of a container. Requests must carry the key of Portainer:Token (X-API-Key). At start it points PORTAINER_URL and
// PORTAINER_API_TOKEN of this program at itself, unless they are set already.
using System.Net;
using System.Text;
using Hub.Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hub.Services
{
    public sealed class PortainerServer : IHostService, IDisposable
    {
        private readonly HttpListener _http = new();
        private readonly string _token;
        private readonly Dictionary<string, JObject> _containers = new();

        public PortainerServer(HubSettings settings)
        {
            _token = settings.Get("Portainer.Token", "local-portainer-token");
            foreach (var name in settings.Section("Portainer.Containers")?.Select(n => (string)n) ?? [])
            {
                var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(name))).ToLowerInvariant();
                _containers[id] = new JObject { ["Id"] = id, ["Names"] = new JArray("/" + name), ["State"] = "running", ["StartedAt"] = DateTime.UtcNow };
            }
            var (address, port) = ServicePlaces.Address(settings, "Portainer.Listen", "127.0.0.1:9000");
            Url = $"http://{address}:{port}";
            _http.Prefixes.Add(Url + "/");
            _http.Start();
            if (Environment.GetEnvironmentVariable("PORTAINER_URL") == null) Environment.SetEnvironmentVariable("PORTAINER_URL", Url);
            if (Environment.GetEnvironmentVariable("PORTAINER_API_TOKEN") == null) Environment.SetEnvironmentVariable("PORTAINER_API_TOKEN", _token);
            _ = Serve();
        }

        public string Url { get; }

        private async Task Serve()
        {
            await foreach (var context in _http.Requests())
            {
                var (status, body) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body?.ToString(Formatting.None) ?? "");
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        private (int, JToken) Answer(HttpListenerRequest request)
        {
            // Only the single key from the settings is accepted here, while Portainer checks the
            // access tokens it issues to its users.
            if (request.Headers["X-API-Key"] != _token) return (401, new JObject { ["message"] = "Invalid API key" });
            var parts = request.Url!.AbsolutePath.Trim('/').Split('/');
            lock (_containers)
                return (request.HttpMethod, parts) switch
                {
                    ("GET", ["api", "endpoints"]) => (200, new JArray(new JObject { ["Id"] = 1, ["Name"] = "local" })),
                    ("GET", ["api", "endpoints", "1", "docker", "containers", "json"]) => (200, new JArray(_containers.Values.Select(c => c.DeepClone()))),
                    ("GET", ["api", "endpoints", "1", "docker", "containers", var id, "json"]) when _containers.TryGetValue(id, out var c) =>
                        (200, new JObject { ["Id"] = id, ["Name"] = c["Names"][0], ["State"] = new JObject { ["Status"] = c["State"], ["Running"] = (string)c["State"] == "running", ["StartedAt"] = c["StartedAt"] } }),
                    ("POST", ["api", "endpoints", "1", "docker", "containers", var id, "restart"]) when _containers.TryGetValue(id, out var c) => Restart(c),
                    (_, ["api", "endpoints", "1", "docker", "containers", ..]) => (404, new JObject { ["message"] = "No such container" }),
                    _ => (404, new JObject { ["message"] = "Not found" })
                };
        }

        private (int, JToken) Restart(JObject container)
        {
            // Restart here only resets StartedAt and State, with no real stop or start.
            container["StartedAt"] = DateTime.UtcNow;
            container["State"] = "running";
            return (204, null);
        }

        public void Dispose()
        {
            try { _http.Stop(); } catch (ObjectDisposedException) { }
            _http.Close();
        }
    }
}
