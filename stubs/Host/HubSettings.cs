// Platform host stand-in: the program's settings. Read from hub.settings.json beside the program (or the file
// that HUB_SETTINGS names), then from environment variables HUB_<Key> (nested keys joined by "__"), which win.
using Newtonsoft.Json.Linq;

namespace Hub.Host
{
    public class HubSettings
    {
        private readonly JObject _values;

        public HubSettings(JObject values)
        {
            _values = values ?? new JObject();
        }

        /// <summary>The settings of this machine: the file, then the environment.</summary>
        public static HubSettings Load()
        {
            var path = Environment.GetEnvironmentVariable("HUB_SETTINGS") ?? Path.Combine(AppContext.BaseDirectory, "hub.settings.json");
            var values = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
            foreach (System.Collections.DictionaryEntry variable in Environment.GetEnvironmentVariables())
            {
                var name = (string)variable.Key;
                if (!name.StartsWith("HUB_") || name == "HUB_SETTINGS") continue;
                var keys = name[4..].Split("__");
                var target = values;
                foreach (var key in keys[..^1])
                    target = (JObject)(target[key] is JObject o ? o : target[key] = new JObject());
                target[keys[^1]] = (string)variable.Value;
            }
            return new HubSettings(values);
        }

        public string Get(string path, string fallback = null) => (string)_values.SelectToken(path) ?? fallback;

        public JToken Section(string path) => _values.SelectToken(path);

        /// <summary>The PostgreSQL connection string of the one database every model lives in.</summary>
        public string Database => Get("Database") ?? throw new InvalidOperationException("No database: set HUB_Database or \"Database\" in hub.settings.json");
    }
}
