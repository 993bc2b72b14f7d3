// Stand-in for the platform's file storage service (Files.*): files kept in a local folder that the settings name
// (Files:Folder), served over HTTP on this machine (Files:Listen). Files.Upload.Prepare grants an upload URL; the
// client PUTs the bytes to it; Files.Info describes what arrived; Files.Urls gives links (public files plain, private
// ones signed and timed); Files.SetVisibility and Files.Delete change and remove what is stored.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Hub.Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace Hub.Services
{
    /// <summary>The storage: each file's description (id.json) and bytes (id.bin) in the folder, and the HTTP endpoint for uploads and downloads.</summary>
    public sealed class FileStorage : IHostService, IDisposable
    {
        private readonly object _lock = new();
        private readonly HttpListener _http = new();
        private readonly byte[] _secret;

        public FileStorage(HubSettings settings)
        {
            Folder = ServicePlaces.Folder(settings, "Files.Folder", "data/files");
            MaxSizeMb = int.Parse(settings.Get("Files.MaxSizeMb", "100"));
            _secret = Encoding.UTF8.GetBytes(settings.Get("Files.Secret", Guid.NewGuid().ToString("N")));
            var (address, port) = ServicePlaces.Address(settings, "Files.Listen", "127.0.0.1:55480");
            BaseUrl = $"http://{address}:{port}/";
            _http.Prefixes.Add(BaseUrl);
            _http.Start();
            _ = Serve();
        }

        public string Folder { get; }
        public string BaseUrl { get; }
        public int MaxSizeMb { get; }

        private string MetaPath(string id) => Path.Combine(Folder, id + ".json");
        private string BytesPath(string id) => Path.Combine(Folder, id + ".bin");

        public JObject Find(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Any(c => !char.IsLetterOrDigit(c))) return null;
            lock (_lock) return File.Exists(MetaPath(id)) ? JObject.Parse(File.ReadAllText(MetaPath(id))) : null;
        }

        private void Save(JObject meta)
        {
            lock (_lock) File.WriteAllText(MetaPath((string)meta["FileId"]), meta.ToString(Formatting.Indented));
        }

        /// <summary>The uploaded file's description, or FileNotFound while nothing has arrived.</summary>
        public JObject Uploaded(string id) =>
            Find(id) is { } meta && meta["UploadedAt"]?.Type == JTokenType.Date ? meta
                : throw new SALCommandException("FileNotFound", $"Файла {id} нет в хранилище");

        public JObject Prepare(JObject request)
        {
            var visibility = request.Text("Visibility") ?? "private";
            if (visibility is not ("public" or "private"))
                throw new SALCommandException("ValidationFailed", $"Видимость «{visibility}» — public или private");
            var kinds = (request.Pick("Kinds") as JArray)?.Select(k => (string)k).ToArray() ?? [];
            var sizeMb = (int?)request.Pick("MaxSizeMb") ?? 10;
            if (sizeMb < 1 || sizeMb > MaxSizeMb)
                throw new SALCommandException("ValidationFailed", $"Потолок {sizeMb} МБ вне 1..{MaxSizeMb}");
            var ttl = (int?)request.Pick("TtlMinutes") ?? 60;
            var id = Guid.NewGuid().ToString("N");
            var token = Guid.NewGuid().ToString("N");
            var meta = new JObject
            {
                ["FileId"] = id,
                ["Visibility"] = visibility,
                ["Kinds"] = new JArray(kinds),
                ["MaxBytes"] = sizeMb * 1024L * 1024L,
                ["ExpiresAt"] = DateTime.UtcNow.AddMinutes(ttl),
                ["Token"] = token,
                ["CreatedAt"] = DateTime.UtcNow
            };
            Save(meta);
            return new JObject
            {
                ["FileId"] = id,
                ["UploadUrl"] = $"{BaseUrl}upload/{id}?token={token}",
                ["ExpiresAt"] = meta["ExpiresAt"],
                ["MaxBytes"] = meta["MaxBytes"]
            };
        }

        public JObject Info(string id)
        {
            var meta = Uploaded(id);
            return new JObject
            {
                ["FileId"] = id,
                ["Kind"] = meta["Kind"],
                ["ContentType"] = meta["ContentType"],
                ["Size"] = meta["Size"],
                ["Sha256"] = meta["Sha256"],
                ["Width"] = meta["Width"],
                ["Height"] = meta["Height"],
                ["Variants"] = new JArray("original"),
                ["UploadedAt"] = meta["UploadedAt"],
                ["Visibility"] = meta["Visibility"]
            };
        }

        public JObject Urls(JObject request)
        {
            var ttl = (int?)request.Pick("TtlMinutes") ?? 60;
            var variant = request.Text("Variant");
            var urls = new JObject();
            foreach (var id in (request.Pick("FileIds") as JArray ?? new JArray()).Select(t => (string)t))
            {
                if (Find(id) is not { } meta || meta["UploadedAt"]?.Type != JTokenType.Date) continue;
                var url = $"{BaseUrl}files/{id}";
                var query = new List<string>();
                if (!string.IsNullOrEmpty(variant)) query.Add("variant=" + Uri.EscapeDataString(variant));
                if ((string)meta["Visibility"] != "public")
                {
                    var expires = DateTimeOffset.UtcNow.AddMinutes(ttl).ToUnixTimeSeconds();
                    query.Add($"expires={expires}");
                    query.Add("sig=" + Sign(id, expires));
                }
                urls[id] = query.Count == 0 ? url : url + "?" + string.Join("&", query);
            }
            return new JObject { ["Urls"] = urls };
        }

        public JObject SetVisibility(JObject request)
        {
            var id = request.Text("FileId");
            var visibility = request.Text("Visibility", "State");
            if (visibility is not ("public" or "private"))
                throw new SALCommandException("ValidationFailed", $"Видимость «{visibility}» — public или private");
            var meta = Uploaded(id);
            meta["Visibility"] = visibility;
            Save(meta);
            return new JObject { ["FileId"] = id, ["Visibility"] = visibility };
        }

        public JObject Delete(string id)
        {
            var meta = Find(id);
            lock (_lock)
            {
                File.Delete(BytesPath(id ?? "_"));
                if (meta != null) File.Delete(MetaPath(id));
            }
            return new JObject { ["FileId"] = id, ["Deleted"] = meta != null };
        }

        private string Sign(string id, long expires) =>
            Convert.ToHexString(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(id + ":" + expires))).ToLowerInvariant();

        private async Task Serve()
        {
            await foreach (var context in _http.Requests())
                _ = Task.Run(() => Answer(context));
        }

        private async Task Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var parts = request.Url!.AbsolutePath.Trim('/').Split('/');
                var (status, body, type) = parts switch
                {
                    ["upload", var id] when request.HttpMethod is "PUT" or "POST" => await Upload(id, request),
                    ["files", var id] when request.HttpMethod == "GET" => Download(id, request),
                    _ => (404, Encoding.UTF8.GetBytes("not found"), "text/plain")
                };
                response.StatusCode = status;
                response.ContentType = type;
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(e.Message));
            }
            finally
            {
                response.Close();
            }
        }

        private static (int, byte[], string) Text(int status, string text) => (status, Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8");

        private async Task<(int, byte[], string)> Upload(string id, HttpListenerRequest request)
        {
            var meta = Find(id);
            if (meta == null || (string)meta["Token"] != request.QueryString["token"]) return Text(403, "неверная ссылка загрузки");
            if (meta["UploadedAt"]?.Type == JTokenType.Date) return Text(409, "файл уже загружен");
            if ((DateTime)meta["ExpiresAt"] < DateTime.UtcNow) return Text(410, "срок загрузки истёк");
            var max = (long)meta["MaxBytes"];
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await request.InputStream.ReadAsync(chunk)) > 0)
            {
                buffer.Write(chunk, 0, read);
                if (buffer.Length > max) return Text(413, $"файл больше {max} байт");
            }
            var bytes = buffer.ToArray();
            if (bytes.Length == 0) return Text(400, "пустой файл");
            var contentType = Sniff(bytes) ?? request.ContentType?.Split(';')[0].Trim() ?? "application/octet-stream";
            var kind = KindOf(contentType);
            if (!((JArray)meta["Kinds"]).Any(k => (string)k == kind)) return Text(415, $"вид «{kind}» не разрешён: {string.Join(", ", meta["Kinds"])}");
            var (width, height) = kind == "image" ? Dimensions(bytes) : (null, null);
            await File.WriteAllBytesAsync(BytesPath(id), bytes);
            meta["ContentType"] = contentType;
            meta["Kind"] = kind;
            meta["Size"] = bytes.LongLength;
            meta["Sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            meta["Width"] = width;
            meta["Height"] = height;
            meta["UploadedAt"] = DateTime.UtcNow;
            Save(meta);
            return (200, Encoding.UTF8.GetBytes(new JObject { ["FileId"] = id, ["Size"] = meta["Size"], ["Sha256"] = meta["Sha256"] }.ToString(Formatting.None)), "application/json");
        }

        private (int, byte[], string) Download(string id, HttpListenerRequest request)
        {
            var meta = Find(id);
            if (meta == null || meta["UploadedAt"]?.Type != JTokenType.Date) return Text(404, "файла нет");
            if ((string)meta["Visibility"] != "public")
            {
                if (!long.TryParse(request.QueryString["expires"], out var expires) || request.QueryString["sig"] != Sign(id, expires))
                    return Text(403, "ссылка не подписана");
                if (DateTimeOffset.FromUnixTimeSeconds(expires) < DateTimeOffset.UtcNow) return Text(403, "срок ссылки истёк");
            }
            return (200, File.ReadAllBytes(BytesPath(id)), (string)meta["ContentType"]);
        }

        private static string Sniff(byte[] b) => b switch
        {
            [0x89, 0x50, 0x4E, 0x47, ..] => "image/png",
            [0xFF, 0xD8, 0xFF, ..] => "image/jpeg",
            [0x47, 0x49, 0x46, 0x38, ..] => "image/gif",
            [0x25, 0x50, 0x44, 0x46, ..] => "application/pdf",
            [0x50, 0x4B, 0x03, 0x04, ..] => "application/zip",
            [0x1F, 0x8B, ..] => "application/gzip",
            _ => null
        };

        private static string KindOf(string contentType) => contentType switch
        {
            _ when contentType.StartsWith("image/") => "image",
            _ when contentType.StartsWith("video/") => "video",
            _ when contentType.StartsWith("audio/") => "audio",
            _ when contentType.StartsWith("text/") || contentType is "application/pdf" or "application/msword" || contentType.Contains("officedocument") => "document",
            "application/zip" or "application/gzip" or "application/x-tar" or "application/x-7z-compressed" => "archive",
            _ => "other"
        };

        /// <summary>Width and height of a PNG, GIF or JPEG image.</summary>
        private static (int?, int?) Dimensions(byte[] b)
        {
            if (b.Length >= 24 && b[0] == 0x89)
                return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
            if (b.Length >= 10 && b[0] == 0x47)
                return (b[6] | (b[7] << 8), b[8] | (b[9] << 8));
            for (var i = 2; i + 9 < b.Length;)
            {
                if (b[i] != 0xFF) return (null, null);
                var marker = b[i + 1];
                var length = (b[i + 2] << 8) | b[i + 3];
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
                i += 2 + length;
            }
            return (null, null);
        }

        public void Dispose()
        {
            try { _http.Stop(); } catch (ObjectDisposedException) { }
            _http.Close();
        }
    }

    /// <summary>The Files.* commands that processes send.</summary>
    [Command("Files.Upload.Prepare", Exposure.Internal)]
    [Command("Files.Info", Exposure.Internal)]
    [Command("Files.Urls", Exposure.Internal)]
    [Command("Files.SetVisibility", Exposure.Internal)]
    [Command("Files.Delete", Exposure.Internal)]
    public class FilesCommands : IRawCommandHandler
    {
        private readonly FileStorage _storage;

        public FilesCommands(FileStorage storage) => _storage = storage;

        public Task<JObject> Handle(string commandName, JObject command, SALContext context) => Task.FromResult(commandName switch
        {
            "Files.Upload.Prepare" => _storage.Prepare(command),
            "Files.Info" => _storage.Info(command.Text("FileId", "Value")),
            "Files.Urls" => _storage.Urls(command),
            "Files.SetVisibility" => _storage.SetVisibility(command),
            "Files.Delete" => _storage.Delete(command.Text("FileId")),
            _ => throw new SALCommandException("CommandNotFound", $"Команда '{commandName}' не обслуживается")
        });
    }
}
