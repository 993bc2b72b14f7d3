// Stand-in for the platform's dynamic configurator of a contour (Dynamic.*): the contour's runtime of artifacts.
// The artifacts live where the platform's runtime keeps them and the processes read them: the artifacts table of the
// Artifact model (one row per origin: a name's "draft" row beside its "git" row; type_name the artifact's name, with its
// Project, Category, Branch, Layer; Source_Data the declaration, Source_Code its text, Content_Sha256 that text's hash,
// Compile_Errors the last compile's), reached through the model's repository. An artifact is addressed by project,
// category and type name (callers write them as Key/Path/path/Handler/Artifact, with Project|Layer|Module,
// Category|Related|Type, TypeName|Name|See, or as tuples); Validate checks a declaration, Upsert keeps it as a draft row,
// Commit makes draft rows the git rows, DeleteDraft drops the draft row, ArtifactDelete every row of the artifact,
// Recompile keeps its errors on the row, GetDependents finds the artifacts whose content names it; an artifact's version
// is its row's. The contour's branch (settings Dynamic:Branch, Dynamic:Mode at start), its protection and the branch
// loads are kept in memory; RepoSnapshot lists a local git repository. The contour's own commands that reach it through
// Server.Contour.Execute: System.Contour.Sync (move to a branch) and System.Contour.Pending.Mark (keep a pending mark).
// A contour that a server's agent addresses (Server.Contour.Execute) has its own branch, protection and marks, its
// branch its registry row's until it is moved; the artifacts are the one table's.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CRUD.Core.Implementations;
using CRUD.Models.Artifact;
using ELTATIX.Script.Helpers;
using Hub.Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using SAL.Abstractions;
using SAL.Schema.Filters;

namespace Hub.Services
{
    public class DynamicArtifact
    {
        public string Project { get; set; }
        public string Category { get; set; }
        public string TypeName { get; set; }
        public JObject Payload { get; set; }
        public string Origin { get; set; }
        public string Layer { get; set; }
        public long Version { get; set; }
        public DateTime UpdatedAt { get; set; }

        public string Path => $"{Project}/{Category}/{TypeName}";

        public JObject Key => new() { ["Project"] = Project, ["Category"] = Category, ["TypeName"] = TypeName };

        /// <summary>An artifact row as the artifacts table holds it; the declaration is Source_Data, else Source_Code's JSON.</summary>
        public static DynamicArtifact Of(ArtifactEntity row, long version) => new()
        {
            Project = row.Project,
            Category = row.Category,
            TypeName = row.Id,
            Payload = row.Source_Data ?? Parsed(row.Source_Code) ?? new JObject(),
            Origin = row.Origin,
            Layer = row.Layer,
            Version = version,
            UpdatedAt = row.Modify_Timestamp
        };

        private static JObject Parsed(string text)
        {
            try { return text?.TrimStart().StartsWith('{') == true ? JObject.Parse(text) : null; }
            catch (JsonReaderException) { return null; }
        }
    }

    /// <summary>A contour's branch, the branches it protects and the marks it keeps.</summary>
    public sealed class ContourBranch
    {
        public string Branch { get; set; }
        public DateTime? LoadedAt { get; set; }
        public List<string> ProtectedBranches { get; } = new();
        public HashSet<string> Marks { get; } = new();
    }

    /// <summary>The contour's artifacts (in the artifacts table), branch and protection.</summary>
    public sealed class DynamicContour : IHostService
    {
        private static readonly Regex ValidName = new(@"^[\p{L}\w.\-]+$");
        private readonly HubHost _host;
        private readonly SemaphoreSlim _writing = new(1, 1);
        private readonly object _lock = new();

        public DynamicContour(HubSettings settings, HubHost host)
        {
            _host = host;
            Own = new ContourBranch { Branch = settings.Get("Dynamic.Branch", "main") };
            Mode = settings.Get("Dynamic.Mode", "dynamic");
        }

        /// <summary>The hub's own contour.</summary>
        public ContourBranch Own { get; }
        public string Branch => Own.Branch;
        public string Mode { get; }
        private readonly Dictionary<long, ContourBranch> _addressed = new();

        /// <summary>The contour a command reaches: the hub's own, or the one that its server's agent addresses by tag
        /// (project-contour), kept by its registry row and starting on that row's branch.</summary>
        public async Task<ContourBranch> Of(SALContext context)
        {
            if (context is not ContourContext to) return Own;
            var servers = await Query("Server", QB.Condition("string", "Name", "Equal", to.Agent));
            var contours = servers.Count == 0 ? [] : await Query("Contour", QB.Condition("long[]", "ServerId", "In", servers.Select(x => (long)x["Id"]).ToArray()));
            var projects = contours.Count == 0 ? [] : await Query("Project", QB.Condition("long[]", "Id", "In", contours.Select(x => (long)x["ProjectId"]).Distinct().ToArray()));
            var row = contours.FirstOrDefault(c => projects.Any(p => (long)p["Id"] == (long)c["ProjectId"] && $"{p["Name"]}-{c["Name"]}" == to.Contour))
                ?? throw new SALCommandException("ContourNotFound", $"Контура {to.Contour} на сервере {to.Agent} нет");
            lock (_lock)
                return _addressed.TryGetValue((long)row["Id"], out var known) ? known : _addressed[(long)row["Id"]] = new ContourBranch { Branch = (string)row["Branch"] };
        }

        private async Task<List<JObject>> Query(string model, JObject condition)
        {
            var reply = await _host.Models.GetService(model).ExecuteAsync("QueryFilter", new JObject { ["Filter"] = QB.Filter("And", condition) });
            return (reply["Models"] ?? reply.Properties().First(p => p.Value is JArray).Value).OfType<JObject>().ToList();
        }

        /// <summary>The artifacts table, through the Artifact model's repository.</summary>
        private CrudStore<ArtifactEntity, string> Table => ((CrudRepositoryBase<ArtifactEntity, string>)_host.Models.Repositories["Artifact"]).Store;

        /// <summary>The rows of one artifact (of one origin).</summary>
        private static FilterNode RowsOf(DynamicArtifact key, string origin = null) => QB.Filter("And",
            QB.Condition("string", "Project", "Equal", key.Project),
            QB.Condition("string", "Category", "Equal", key.Category),
            QB.Condition("string", "type_name", "Equal", key.TypeName),
            origin == null ? null : QB.Condition("string", "Origin", "Equal", origin));

        private static FilterNode OfOrigin(string origin) => QB.Filter("And", QB.Condition("string", "Origin", "Equal", origin));

        private static Task<List<(ArtifactEntity Entity, long Version)>> Read(CrudStore<ArtifactEntity, string> table, NpgsqlConnection c, NpgsqlTransaction t, FilterNode filter)
        {
            var parameters = new List<NpgsqlParameter>();
            return table.Read(c, t, table.Where(filter, parameters), parameters, table.Order(null));
        }

        private static Task<int> Delete(CrudStore<ArtifactEntity, string> table, NpgsqlConnection c, NpgsqlTransaction t, FilterNode filter)
        {
            var parameters = new List<NpgsqlParameter>();
            return table.Delete(c, t, table.Where(filter, parameters), parameters);
        }

        /// <summary>The rows a filter finds, as artifacts.</summary>
        private async Task<List<DynamicArtifact>> Rows(FilterNode filter = null)
        {
            var table = Table;
            return (await table.Run((c, t) => Read(table, c, t, filter))).Select(r => DynamicArtifact.Of(r.Entity, r.Version)).ToList();
        }

        /// <summary>Each artifact as the contour runs it: its draft row, else its git row.</summary>
        private static List<DynamicArtifact> Current(IEnumerable<DynamicArtifact> rows) =>
            rows.GroupBy(r => r.Path).Select(g => g.FirstOrDefault(r => r.Origin == "draft") ?? g.FirstOrDefault(r => r.Origin == "git") ?? g.First()).ToList();

        public async Task<List<DynamicArtifact>> ArtifactsAsync() => Current(await Rows());

        /// <summary>The row of an artifact's declaration, as the runtime writes it.</summary>
        private ArtifactEntity RowOf(DynamicArtifact key, JObject payload, string origin, string layer)
        {
            var text = payload.ToString(Formatting.Indented);
            return new ArtifactEntity
            {
                Id = key.TypeName,
                Project = key.Project,
                Category = key.Category,
                Branch = Branch,
                Origin = origin,
                Source_Code = text,
                Content_Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant(),
                Modify_Timestamp = DateTime.UtcNow,
                Source_Data = (JObject)payload.DeepClone(),
                Layer = layer
            };
        }

        /// <summary>The artifact key a request names, in any of the callers' shapes.</summary>
        public static DynamicArtifact KeyOf(JToken request)
        {
            if (request is not JObject o) return new DynamicArtifact();
            if (o.Pick("Key", "Path", "Handler", "Artifact") is JObject inner) return KeyOf(inner);
            if (o.Pick("Item1") is { } first && o.Pick("Item2") is { } second && o.Pick("Item3") is JValue third && first is JValue)
                return new DynamicArtifact { Project = (string)first, Category = (string)second, TypeName = (string)third };
            if (o.Pick("Item1") is JObject tupleKey) return KeyOf(tupleKey);
            if (o.Pick("Value") is JObject value) return KeyOf(value);
            return new DynamicArtifact
            {
                Project = o.Text("Project", "Layer", "Module"),
                Category = o.Text("Category", "Related", "Type"),
                TypeName = o.Text("TypeName", "type_name", "Name", "See") ?? ""
            };
        }

        /// <summary>The declaration a request carries.</summary>
        public static JToken PayloadOf(JObject request) =>
            request.Pick("Payload", "Data", "Request", "SourceData") ?? (request.Pick("Item1") is JObject ? request.Pick("Item2") : null);

        /// <summary>The name of an artifact whose key leaves it empty, from its content.</summary>
        private static string NameOf(DynamicArtifact key, JToken payload)
        {
            if (!string.IsNullOrEmpty(key.TypeName)) return key.TypeName;
            if (payload is not JObject p) return "";
            if (p.Text("Name", "Method") is { Length: > 0 } name) return name;
            var parts = new[] { p.Text("Event"), p.Text("ProcessName") }.Where(s => !string.IsNullOrEmpty(s)).ToArray();
            return string.Join(".", parts);
        }

        /// <summary>What is wrong with a declaration for a key.</summary>
        public List<string> Check(DynamicArtifact key, JToken payload, out string name)
        {
            var errors = new List<string>();
            name = NameOf(key, payload);
            if (string.IsNullOrWhiteSpace(key.Project)) errors.Add("Не задан проект артефакта");
            if (string.IsNullOrWhiteSpace(key.Category)) errors.Add("Не задана категория артефакта");
            if (payload is not JObject content || !content.HasValues) errors.Add("Пустое содержимое артефакта");
            else if (!string.IsNullOrEmpty(key.TypeName) && content.Text("Name") is { Length: > 0 } declared && !declared.Equals(key.TypeName, StringComparison.OrdinalIgnoreCase))
                errors.Add($"Имя «{declared}» в содержимом не совпадает с артефактом «{key.TypeName}»");
            if (string.IsNullOrWhiteSpace(name)) errors.Add("Не задано имя артефакта");
            else if (!ValidName.IsMatch(name)) errors.Add($"Имя артефакта «{name}» недопустимо: буквы, цифры, '_', '.', '-'");
            return errors;
        }

        /// <summary>An artifact as the contour runs it, or null.</summary>
        public async Task<DynamicArtifact> Find(DynamicArtifact key, string name = null) =>
            Current(await Rows(RowsOf(new DynamicArtifact { Project = key.Project, Category = key.Category, TypeName = name ?? key.TypeName }))).FirstOrDefault();

        public async Task<JObject> Validate(JObject request)
        {
            var key = KeyOf(request);
            var payload = PayloadOf(request);
            var errors = Check(key, payload, out var name);
            var current = await Find(key, name);
            return Outcome(errors, new JObject
            {
                ["Handler"] = name,
                ["Key"] = new JObject { ["Project"] = key.Project, ["Category"] = key.Category, ["TypeName"] = name },
                ["CurrentInput"] = current?.Payload?.DeepClone(),
                ["Input"] = payload?.DeepClone(),
                ["Migration"] = current == null ? null : new JObject { ["From"] = current.Version, ["To"] = current.Version + 1 }
            });
        }

        /// <summary>Runs a change of the artifacts table, one at a time, in one transaction.</summary>
        private async Task<T> Change<T>(Func<CrudStore<ArtifactEntity, string>, NpgsqlConnection, NpgsqlTransaction, Task<T>> work)
        {
            await _writing.WaitAsync();
            try
            {
                var table = Table;
                return await table.Run((c, t) => work(table, c, t));
            }
            finally
            {
                _writing.Release();
            }
        }

        public async Task<JObject> Upsert(JObject request)
        {
            var key = KeyOf(request);
            var payload = PayloadOf(request);
            var errors = Check(key, payload, out var name);
            if (errors.Count > 0) return Outcome(errors, new JObject { ["Handler"] = name });
            var artifact = new DynamicArtifact { Project = key.Project, Category = key.Category, TypeName = name };
            var (_, version) = await Change(async (table, c, t) =>
            {
                var rows = await Read(table, c, t, RowsOf(artifact));
                var draft = rows.FirstOrDefault(r => r.Entity.Origin == "draft");
                var layer = ((JObject)payload).Text("Layer") ?? (draft.Entity ?? rows.FirstOrDefault().Entity)?.Layer;
                var row = RowOf(artifact, (JObject)payload, "draft", layer);
                return draft.Entity == null
                    ? await table.Insert(c, t, row)
                    : (await table.Write(c, t, row, null, null, RowsOf(artifact, "draft"))).Value;
            });
            return Outcome(errors, new JObject { ["Handler"] = name, ["Key"] = artifact.Key, ["Origin"] = "draft", ["Version"] = version });
        }

        public async Task<JObject> DeleteDraft(JObject request)
        {
            var key = KeyOf(request);
            var deleted = await Change((table, c, t) => Delete(table, c, t, RowsOf(key, "draft"))) > 0;
            return new JObject { ["Success"] = true, ["Deleted"] = deleted, ["Key"] = key.Key };
        }

        public async Task<JObject> Delete(JObject request)
        {
            var key = KeyOf(request);
            var origin = await Change(async (table, c, t) =>
            {
                var current = Current((await Read(table, c, t, RowsOf(key))).Select(r => DynamicArtifact.Of(r.Entity, r.Version))).FirstOrDefault();
                if (current != null) await Delete(table, c, t, RowsOf(key));
                return current?.Origin;
            });
            return origin != null
                ? new JObject { ["Success"] = true, ["Deleted"] = true, ["Key"] = key.Key, ["Origin"] = origin }
                : throw new SALCommandException("ArtifactNotFound", $"Артефакта {key.Path} нет");
        }

        public async Task<JObject> Get(JObject request)
        {
            var key = KeyOf(request);
            var artifact = await Find(key);
            if (artifact == null) return new JObject { ["Found"] = false, ["Key"] = key.Key };
            return new JObject
            {
                ["Found"] = true,
                ["Key"] = artifact.Key,
                ["Layer"] = artifact.Layer,
                ["Origin"] = artifact.Origin,
                ["Version"] = artifact.Version,
                ["SourceData"] = artifact.Payload.DeepClone()
            };
        }

        /// <summary>The artifacts whose content names this one: by a property ending in "Type" (typed), or elsewhere (logical).</summary>
        public async Task<JObject> Dependents(JObject request)
        {
            var key = KeyOf(request);
            var list = request.Text("listName", "Current", "DependencyType") ?? (request.Pick("Item2") as JValue)?.ToString() ?? "All";
            var names = new[] { key.TypeName, $"{key.Project}/{key.TypeName}", key.Path };
            var typed = new JArray();
            var logical = new JArray();
            foreach (var artifact in (await ArtifactsAsync()).Where(a => !a.Path.Equals(key.Path, StringComparison.OrdinalIgnoreCase)))
            {
                var references = artifact.Payload.SelectTokens("$..*").OfType<JValue>()
                    .Where(v => v.Type == JTokenType.String && names.Contains((string)v, StringComparer.OrdinalIgnoreCase))
                    .ToList();
                if (references.Count == 0) continue;
                var edge = artifact.Key;
                edge["DisplayName"] = artifact.TypeName;
                edge["Origin"] = artifact.Origin;
                if (references.Any(r => r.Parent is JProperty p && p.Name.EndsWith("Type", StringComparison.OrdinalIgnoreCase)))
                    typed.Add(edge);
                else
                    logical.Add(edge);
            }
            return new JObject
            {
                ["Typed"] = list is "All" or "Typed" ? typed : new JArray(),
                ["Logical"] = list is "All" or "Logical" ? logical : new JArray()
            };
        }

        /// <summary>Compiles the artifact as it runs again; its errors (or none) are kept on its row.</summary>
        public async Task<JObject> Recompile(JObject request)
        {
            var key = KeyOf(request);
            var artifact = await Find(key) ?? throw new SALCommandException("ArtifactNotFound", $"Артефакта {key.Path} нет");
            var errors = Check(artifact, artifact.Payload, out _);
            errors.AddRange(Missing(artifact, await ArtifactsAsync()));
            await Change(async (table, c, t) =>
            {
                foreach (var (row, _) in await Read(table, c, t, RowsOf(artifact, artifact.Origin)))
                {
                    row.Compile_Errors = errors.Count == 0 ? null : new JArray(errors);
                    await table.Write(c, t, row, null, null, RowsOf(artifact, artifact.Origin));
                }
                return 0;
            });
            return Outcome(errors, new JObject { ["Key"] = artifact.Key, ["Version"] = artifact.Version });
        }

        /// <summary>Typed references of an artifact to artifacts that the contour does not hold.</summary>
        private static IEnumerable<string> Missing(DynamicArtifact artifact, IEnumerable<DynamicArtifact> artifacts)
        {
            var known = artifacts.Select(a => a.TypeName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return artifact.Payload.SelectTokens("$..*").OfType<JValue>()
                .Where(v => v.Type == JTokenType.String && v.Parent is JProperty p && p.Name.EndsWith("Type", StringComparison.OrdinalIgnoreCase) && p.Name != "Type")
                .Select(v => (string)v)
                .Where(name => !string.IsNullOrEmpty(name) && !known.Contains(name))
                .Select(name => $"{artifact.Path}: тип «{name}» не найден");
        }

        /// <summary>A dependent against a changed artifact: the change must be valid and keep the name the dependent uses.</summary>
        public async Task<JObject> ValidateAgainst(JObject request)
        {
            var dependent = KeyOf(request.Pick("Item1"));
            var changed = KeyOf(request.Pick("Item2"));
            var payload = request.Pick("Item3");
            var errors = Check(changed, payload, out var name);
            if (await Find(dependent) == null) errors.Add($"Зависимого {dependent.Path} нет");
            if (payload is JObject p && p.Text("Name") is { Length: > 0 } renamed && !renamed.Equals(changed.TypeName, StringComparison.OrdinalIgnoreCase))
                errors.Add($"{dependent.Path} ссылается на «{changed.TypeName}», а изменение называет его «{renamed}»");
            return Outcome(errors.Distinct().ToList(), new JObject { ["Key"] = dependent.Key });
        }

        /// <summary>The draft rows (those named, else all) become their artifacts' git rows, on the contour's branch.</summary>
        public async Task<JObject> Commit(JObject request)
        {
            var message = request.Text("Message");
            if (string.IsNullOrWhiteSpace(message)) throw new SALCommandException("ValidationFailed", "Нет сообщения коммита");
            var wanted = (request.Pick("Keys") as JArray)?.Select(k => k is JObject o ? KeyOf(o).Path : (string)k).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var committed = await Change(async (table, c, t) =>
            {
                var paths = new JArray();
                foreach (var (row, _) in await Read(table, c, t, OfOrigin("draft")))
                {
                    var artifact = DynamicArtifact.Of(row, 0);
                    if (wanted != null && !wanted.Contains(artifact.Path)) continue;
                    await Delete(table, c, t, RowsOf(artifact, "git"));
                    row.Origin = "git";
                    row.Branch = Branch;
                    row.Modify_Timestamp = DateTime.UtcNow;
                    await table.Write(c, t, row, null, null, RowsOf(artifact, "draft"));
                    paths.Add(artifact.Path);
                }
                return paths;
            });
            if (committed.Count == 0) throw new SALCommandException("NothingToCommit", "Нет черновиков для коммита");
            var id = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Branch + message + committed + DateTime.UtcNow.Ticks))).ToLowerInvariant();
            return new JObject { ["Commit"] = id[..12], ["Branch"] = Branch, ["Message"] = message, ["Committed"] = committed };
        }

        public async Task<JObject> LoadBranch(JObject request, ContourBranch contour)
        {
            var branch = request.Text("Branch");
            if (string.IsNullOrWhiteSpace(branch)) throw new SALCommandException("ValidationFailed", "Не задана ветка");
            var force = (bool?)request.Pick("Force") ?? false;
            var (dropped, left) = await Change(async (table, c, t) =>
            {
                var drafts = (await Read(table, c, t, OfOrigin("draft"))).Count;
                if (drafts > 0 && !force)
                    throw new SALCommandException("DraftsPending", $"В контуре {drafts} черновиков: закоммитьте их или загрузите ветку с Force");
                await Delete(table, c, t, OfOrigin("draft"));
                return (drafts, Current((await Read(table, c, t, null)).Select(r => DynamicArtifact.Of(r.Entity, r.Version))).Count);
            });
            lock (_lock)
            {
                var previous = contour.Branch;
                contour.Branch = branch;
                contour.LoadedAt = DateTime.UtcNow;
                return new JObject { ["Branch"] = branch, ["Previous"] = previous, ["DraftsDropped"] = dropped, ["Artifacts"] = left };
            }
        }

        /// <summary>System.Contour.Sync (the contour's own command, sent through Server.Contour.Execute): the contour moves to
        /// the branch given as its entry, as LoadBranch does, and answers what it loaded and how many of its artifacts failed to compile.</summary>
        public async Task<JObject> Sync(JObject request, ContourBranch contour)
        {
            var loaded = await LoadBranch(new JObject { ["Branch"] = request.Text("entry", "Branch"), ["Force"] = request.Pick("Force") }, contour);
            var table = Table;
            var rows = await table.Run((c, t) => Read(table, c, t, null));
            var failed = rows.Where(r => r.Entity.Origin != "draft" && r.Entity.Compile_Errors is { Count: > 0 })
                .Select(r => $"{r.Entity.Project}/{r.Entity.Category}/{r.Entity.Id}").Distinct().Count();
            loaded["Load"] = new JObject { ["Loaded"] = loaded["Artifacts"], ["Failed"] = failed };
            return loaded;
        }

        /// <summary>System.Contour.Pending.Mark (the contour's own command): the contour keeps a mark of something pending (a kind,
        /// an event as sent, a branch); Applied when the mark is new; answers the contour's branch.</summary>
        public JObject Mark(JObject request, ContourBranch contour)
        {
            var mark = $"{request.Text("Kind")}|{request.Pick("Event")?.ToString(Formatting.None)}|{request.Text("Branch")}";
            lock (_lock) return new JObject { ["Applied"] = contour.Marks.Add(mark), ["Branch"] = contour.Branch };
        }

        public async Task<JObject> BranchInfo(ContourBranch contour)
        {
            var rows = await Rows();
            return new JObject
            {
                ["Branch"] = contour.Branch,
                ["Mode"] = Mode,
                ["LoadedAt"] = contour.LoadedAt,
                ["Artifacts"] = Current(rows).Count,
                ["Drafts"] = rows.Count(a => a.Origin == "draft"),
                ["Protected"] = contour.ProtectedBranches.Contains(contour.Branch)
            };
        }

        public JObject Protection(ContourBranch contour) => new() { ["Branch"] = contour.Branch, ["Protected"] = contour.ProtectedBranches.Contains(contour.Branch), ["Branches"] = new JArray(contour.ProtectedBranches) };

        public JObject Protect(JObject request, ContourBranch contour)
        {
            lock (_lock)
            {
                contour.ProtectedBranches.Clear();
                contour.ProtectedBranches.AddRange((request.Pick("Branches") as JArray ?? new JArray()).Select(b => (string)b).Where(b => !string.IsNullOrEmpty(b)));
            }
            return Protection(contour);
        }

        /// <summary>The files of a local git repository's HEAD, and its branch.</summary>
        public static JObject RepoSnapshot(JObject request)
        {
            var url = request.Text("Url", "Repo");
            if (string.IsNullOrEmpty(url) || !Directory.Exists(url))
                throw new SALCommandException("RepoUnavailable", $"Репозиторий «{url}» недоступен с этой машины");
            var branch = Git(url, "symbolic-ref --short HEAD").Trim();
            var files = new JArray();
            foreach (var line in Git(url, "ls-tree -r -l HEAD").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var tab = line.IndexOf('\t');
                var fields = line[..tab].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                files.Add(new JObject { ["Path"] = line[(tab + 1)..], ["Size"] = long.TryParse(fields[3], out var size) ? size : null });
            }
            return new JObject { ["Branch"] = branch, ["Files"] = files };
        }

        private static string Git(string repository, string arguments)
        {
            var start = new ProcessStartInfo("git", $"-C \"{repository}\" {arguments}") { RedirectStandardOutput = true, RedirectStandardError = true };
            using var git = Process.Start(start)!;
            var output = git.StandardOutput.ReadToEnd();
            var error = git.StandardError.ReadToEnd();
            git.WaitForExit();
            return git.ExitCode == 0 ? output : throw new SALCommandException("RepoUnavailable", $"git {arguments}: {error.Trim()}");
        }

        /// <summary>Permissions that roles of the bundle's layers allow and no catalog of those layers declares.</summary>
        public async Task<JObject> PermissionsValidate(JObject request)
        {
            var layers = (request.Pick("Layers") as JArray)?.Select(l => (string)l).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var inBundle = (await ArtifactsAsync()).Where(a => layers == null || a.Layer == null || layers.Contains(a.Layer)).ToList();
            var declared = Declared(inBundle);
            var errors = new List<string>();
            foreach (var role in inBundle.Where(a => a.Project == "AUTH" && a.Category == "ROLE"))
                foreach (var allowed in (role.Payload["Allow"] as JArray ?? new JArray()).Select(p => (string)p))
                    if (!allowed.EndsWith(".*") && !declared.Contains(allowed))
                        errors.Add($"Роль {role.TypeName}: право {allowed} не объявлено в каталогах слоёв бандла");
            return Outcome(errors, new JObject { ["BundleBranch"] = request.Text("BundleBranch") });
        }

        /// <summary>The permission ids the AUTH/CATALOG artifacts declare.</summary>
        public static HashSet<string> Declared(IEnumerable<DynamicArtifact> artifacts) =>
            artifacts.Where(a => a.Project == "AUTH" && a.Category == "CATALOG")
                .SelectMany(a => (a.Payload["Permissions"] as JArray ?? new JArray()).Select(p => (string)p["StrId"]))
                .Where(p => p != null)
                .ToHashSet();

        /// <summary>The model migrations of a release: the committed model artifacts (their git rows).</summary>
        public async Task<JObject> MigrationsPlan(JObject request)
        {
            var version = request.Text("Version");
            if (string.IsNullOrWhiteSpace(version)) throw new SALCommandException("ValidationFailed", "Не задана версия релиза");
            var models = (await Rows(OfOrigin("git"))).Where(a => a.Category is "MODEL" or "CRUD" || a.Project == "CRUD")
                .Select(a => new JObject { ["Model"] = a.TypeName, ["Version"] = a.Version, ["Definition"] = a.Payload.DeepClone() });
            return new JObject
            {
                ["Project"] = request.Text("Project"),
                ["Version"] = version,
                ["PrevVersion"] = request.Text("PrevVersion"),
                ["Migrations"] = new JArray(models)
            };
        }

        private static JObject Outcome(List<string> errors, JObject details) =>
            new() { ["Success"] = errors.Count == 0, ["Errors"] = new JArray(errors), ["Details"] = details };
    }

    [Command("Dynamic.Validate", Exposure.Internal)]
    [Command("Dynamic.Upsert", Exposure.Internal)]
    [Command("Dynamic.DeleteDraft", Exposure.Internal)]
    [Command("Dynamic.ArtifactDelete", Exposure.Internal)]
    [Command("Dynamic.Artifact.Get", Exposure.Internal)]
    [Command("Dynamic.GetDependents", Exposure.Internal)]
    [Command("Dynamic.Recompile", Exposure.Internal)]
    [Command("Dynamic.ValidateAgainst", Exposure.Internal)]
    [Command("Dynamic.Commit", Exposure.Internal)]
    [Command("Dynamic.LoadBranch", Exposure.Internal)]
    [Command("Dynamic.BranchInfo", Exposure.Internal)]
    [Command("Dynamic.Protection.Get", Exposure.Internal)]
    [Command("Dynamic.Contour.Protection", Exposure.Internal)]
    [Command("Dynamic.RepoSnapshot", Exposure.Internal)]
    [Command("Dynamic.Permissions.Validate", Exposure.Internal)]
    [Command("Dynamic.Release.MigrationsPlan", Exposure.Internal)]
    [Command("System.Contour.Sync", Exposure.Internal)]
    [Command("System.Contour.Pending.Mark", Exposure.Internal)]
    public class DynamicCommands : IRawCommandHandler
    {
        private readonly DynamicContour _contour;

        public DynamicCommands(DynamicContour contour) => _contour = contour;

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context) => commandName switch
        {
            "Dynamic.Validate" => await _contour.Validate(command),
            "Dynamic.Upsert" => await _contour.Upsert(command),
            "Dynamic.DeleteDraft" => await _contour.DeleteDraft(command),
            "Dynamic.ArtifactDelete" => await _contour.Delete(command),
            "Dynamic.Artifact.Get" => await _contour.Get(command),
            "Dynamic.GetDependents" => await _contour.Dependents(command),
            "Dynamic.Recompile" => await _contour.Recompile(command),
            "Dynamic.ValidateAgainst" => await _contour.ValidateAgainst(command),
            "Dynamic.Commit" => await _contour.Commit(command),
            "Dynamic.LoadBranch" => await _contour.LoadBranch(command, await _contour.Of(context)),
            "Dynamic.BranchInfo" => await _contour.BranchInfo(await _contour.Of(context)),
            "Dynamic.Protection.Get" => _contour.Protection(await _contour.Of(context)),
            "Dynamic.Contour.Protection" => _contour.Protect(command, await _contour.Of(context)),
            "Dynamic.RepoSnapshot" => DynamicContour.RepoSnapshot(command),
            "Dynamic.Permissions.Validate" => await _contour.PermissionsValidate(command),
            "Dynamic.Release.MigrationsPlan" => await _contour.MigrationsPlan(command),
            "System.Contour.Sync" => await _contour.Sync(command, await _contour.Of(context)),
            "System.Contour.Pending.Mark" => _contour.Mark(command, await _contour.Of(context)),
            _ => throw new SALCommandException("CommandNotFound", $"Команда '{commandName}' не обслуживается")
        };
    }
}
