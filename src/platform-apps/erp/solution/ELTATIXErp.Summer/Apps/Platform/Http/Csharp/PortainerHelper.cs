using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

/// <summary>Перезапуск контейнеров через Portainer API (docker-прокси эндпоинта Portainer).</summary>
public static class PortainerHelper
{
    /// <summary>
    /// Перезапускает контейнер по имени на первом эндпоинте, где он есть. url и token — адрес Portainer и ключ API;
    /// заглушки вида "&lt;PORTAINER_API_TOKEN&gt;" и адрес берутся из переменных окружения PORTAINER_URL и PORTAINER_API_TOKEN,
    /// если они заданы. timeoutSeconds — сколько docker ждёт остановки; wait — дождаться, пока контейнер снова работает.
    /// Бросает InvalidOperationException, если контейнер не найден или Portainer отказал.
    /// </summary>
    public static async Task<bool> RestartContainer(string containerName, string url, string token, int timeoutSeconds, bool wait)
    {
        url = (Environment.GetEnvironmentVariable("PORTAINER_URL") ?? url).TrimEnd('/');
        if (token == null || token.StartsWith("<"))
        {
            token = Environment.GetEnvironmentVariable("PORTAINER_API_TOKEN") ?? token;
        }
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds + 30) })
        {
            http.DefaultRequestHeaders.Add("X-API-Key", token);
            var endpoints = JArray.Parse(await Read(http, HttpMethod.Get, url + "/api/endpoints"));
            foreach (var endpoint in endpoints)
            {
                var docker = url + "/api/endpoints/" + (long)endpoint["Id"] + "/docker";
                var containers = JArray.Parse(await Read(http, HttpMethod.Get, docker + "/containers/json?all=1"));
                var container = containers.FirstOrDefault(c => ((JArray)c["Names"]).Any(n => ((string)n).TrimStart('/') == containerName));
                if (container == null)
                {
                    continue;
                }
                var id = (string)container["Id"];
                await Read(http, HttpMethod.Post, docker + "/containers/" + id + "/restart?t=" + timeoutSeconds);
                if (!wait)
                {
                    return true;
                }
                for (var i = 0; i < timeoutSeconds * 2 + 20; i++)
                {
                    var state = JObject.Parse(await Read(http, HttpMethod.Get, docker + "/containers/" + id + "/json"));
                    if ((bool?)state["State"]?["Running"] == true)
                    {
                        return true;
                    }
                    await Task.Delay(500);
                }
                return false;
            }
        }
        throw new InvalidOperationException("ContainerNotFound: контейнер " + containerName + " не найден в Portainer");
    }

    private static async Task<string> Read(HttpClient http, HttpMethod method, string address)
    {
        using (var request = new HttpRequestMessage(method, address))
        using (var response = await http.SendAsync(request))
        {
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException("PortainerFailed: " + method + " " + address + " — " + (int)response.StatusCode + " " + body);
            }
            return body;
        }
    }
}
