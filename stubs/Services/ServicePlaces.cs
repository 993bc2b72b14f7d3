// Stand-in helpers shared by the platform service stand-ins: the folder and the listening address each one takes from
// the host's settings, the requests their HTTP listeners receive, and reading request keys whatever their case.
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Hub.Services
{
    public static class ServicePlaces
    {
        /// <summary>The folder a setting names (relative to the working folder), created when missing.</summary>
        public static string Folder(Host.HubSettings settings, string key, string fallback)
        {
            var folder = Path.GetFullPath(settings.Get(key, fallback));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A port on 127.0.0.1 for an "address:port" setting: that port, or a free one when it is taken (another host runs).</summary>
        public static (IPAddress Address, int Port) Address(Host.HubSettings settings, string key, string fallback)
        {
            var text = settings.Get(key, fallback);
            var colon = text.LastIndexOf(':');
            var address = IPAddress.Parse(text[..colon]);
            var port = int.Parse(text[(colon + 1)..]);
            try
            {
                var probe = new TcpListener(address, port);
                probe.Start();
                probe.Stop();
            }
            catch (SocketException)
            {
                port = 0;
            }
            if (port == 0)
            {
                var free = new TcpListener(address, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            return (address, port);
        }

        /// <summary>The requests an HTTP listener of a stand-in receives, until it stops.</summary>
        public static async IAsyncEnumerable<HttpListenerContext> Requests(this HttpListener http)
        {
            while (http.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await http.GetContextAsync();
                }
                catch (Exception) when (!http.IsListening)
                {
                    break;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                yield return context;
            }
        }

        /// <summary>The first of these keys present in the request, whatever its case.</summary>
        public static JToken Pick(this JObject request, params string[] keys)
        {
            foreach (var key in keys)
                if (request?.GetValue(key, StringComparison.OrdinalIgnoreCase) is { } value && value.Type != JTokenType.Null)
                    return value;
            return null;
        }

        public static string Text(this JObject request, params string[] keys) => request.Pick(keys) is JValue v ? v.ToString() : null;
    }
}
