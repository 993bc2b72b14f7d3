// Stand-in for the platform's dynamic configurator of a contour (Dynamic.*): the contour's runtime of artifacts,
// kept in memory. An artifact is addressed by project, category and type name (callers write them as
// Key/Path/path/Handler/Artifact, with Project|Layer|Module, Category|Related|Type, TypeName|Name|See, or as tuples);
// Validate checks a declaration, Upsert keeps it as a draft, Commit makes drafts "git", DeleteDraft and ArtifactDelete
// drop them, GetDependents finds the artifacts whose content names it. The contour's branch (settings Dynamic:Branch,
// Dynamic:Mode at start), its protection and the branch loads are kept too; RepoSnapshot lists a local git repository.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Hub.Host;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace Hub.Services
{
    public class DynamicArtifact
    {
        public string Project { get; set; }
        public string Category { get; set; }
        public string TypeName { get; set; }
        public JToken Payload { get; set; }
        public JToken Base { get; set; }
        public string Origin { get; set; }
        public string Layer { get; set; }
        public long Version { get; set; }
        public DateTime UpdatedAt { get; set; }

        public string Path => $"{Project}/{Category}/{TypeName}";

        public JObject Key => new() { ["Project"] = Project, ["Category"] = Category, ["TypeName"] = TypeName };
    }

    /// <summary>The contour's artifacts, branch and protection.</summary>
    public sealed class DynamicContour : IHostService
    {
        private static readonly Regex ValidName = new(@"^[\p{L}\w.\-]+$");
        private readonly Dictionary<string, DynamicArtifact> _artifacts = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new();

        public DynamicContour(HubSettings settings)
        {
            Branch = settings.Get("Dynamic.Branch", "main");
            Mode = settings.Get("Dynamic.Mode", "dynamic");
        }

        public string Branch { get; private set; }
        public string Mode { get; }
        public DateTime? LoadedAt { get; private set; }
        public List<string> ProtectedBranches { get; } = new();

        public IReadOnlyList<DynamicArtifact> Artifacts
        {
            get { lock (_lock) return _artifacts.Values.ToList(); }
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

        public DynamicArtifact Find(DynamicArtifact key, string name = null)
        {
            lock (_lock) return _artifacts.GetValueOrDefault($"{key.Project}/{key.Category}/{name ?? key.TypeName}");
        }

        public JObject Validate(JObject request)
        {
            var key = KeyOf(request);
            var payload = PayloadOf(request);
            var errors = Check(key, payload, out var name);
            var current = Find(key, name);
            return Outcome(errors, new JObject
            {
                ["Handler"] = name,
                ["Key"] = new JObject { ["Project"] = key.Project, ["Category"] = key.Category, ["TypeName"] = name },
                ["CurrentInput"] = current?.Payload?.DeepClone(),
                ["Input"] = payload?.DeepClone(),
                ["Migration"] = current == null ? null : new JObject { ["From"] = current.Version, ["To"] = current.Version + 1 }
            });
        }

        public JObject Upsert(JObject request)
        {
            var key = KeyOf(request);
            var payload = PayloadOf(request);
            var errors = Check(key, payload, out var name);
            if (errors.Count > 0) return Outcome(errors, new JObject { ["Handler"] = name });
            DynamicArtifact artifact;
            lock (_lock)
            {
                var path = $"{key.Project}/{key.Category}/{name}";
                if (!_artifacts.TryGetValue(path, out artifact))
                    _artifacts[path] = artifact = new DynamicArtifact { Project = key.Project, Category = key.Category, TypeName = name };
                if (artifact.Origin == "git") artifact.Base = artifact.Payload;
                artifact.Payload = payload.DeepClone();
                artifact.Origin = "draft";
                artifact.Layer = ((JObject)payload).Text("Layer") ?? artifact.Layer;
                artifact.Version++;
                artifact.UpdatedAt = DateTime.UtcNow;
            }
            return Outcome(errors, new JObject { ["Handler"] = name, ["Key"] = artifact.Key, ["Origin"] = artifact.Origin, ["Version"] = artifact.Version });
        }

        public JObject DeleteDraft(JObject request)
        {
            var key = KeyOf(request);
            lock (_lock)
            {
                var deleted = _artifacts.TryGetValue(key.Path, out var artifact) && artifact.Origin == "draft";
                if (deleted && artifact.Base != null)
                {
                    artifact.Payload = artifact.Base;
                    artifact.Base = null;
                    artifact.Origin = "git";
                }
                else if (deleted) _artifacts.Remove(key.Path);
                return new JObject { ["Success"] = true, ["Deleted"] = deleted, ["Key"] = key.Key };
            }
        }

        public JObject Delete(JObject request)
        {
            var key = KeyOf(request);
            lock (_lock)
                return _artifacts.Remove(key.Path, out var artifact)
                    ? new JObject { ["Success"] = true, ["Deleted"] = true, ["Key"] = key.Key, ["Origin"] = artifact.Origin }
                    : throw new SALCommandException("ArtifactNotFound", $"Артефакта {key.Path} нет");
        }

        public JObject Get(JObject request)
        {
            var key = KeyOf(request);
            var artifact = Find(key);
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
        public JObject Dependents(JObject request)
        {
            var key = KeyOf(request);
            var list = request.Text("listName", "Current", "DependencyType") ?? (request.Pick("Item2") as JValue)?.ToString() ?? "All";
            var names = new[] { key.TypeName, $"{key.Project}/{key.TypeName}", key.Path };
            var typed = new JArray();
            var logical = new JArray();
            foreach (var artifact in Artifacts.Where(a => !a.Path.Equals(key.Path, StringComparison.OrdinalIgnoreCase)))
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

        public JObject Recompile(JObject request)
        {
            var key = KeyOf(request);
            var artifact = Find(key) ?? throw new SALCommandException("ArtifactNotFound", $"Артефакта {key.Path} нет");
            var errors = Check(artifact, artifact.Payload, out _);
            errors.AddRange(Missing(artifact));
            return Outcome(errors, new JObject { ["Key"] = artifact.Key, ["Version"] = artifact.Version });
        }

        /// <summary>Typed references of an artifact to artifacts that the contour does not hold.</summary>
        private IEnumerable<string> Missing(DynamicArtifact artifact)
        {
            var known = Artifacts.Select(a => a.TypeName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return artifact.Payload.SelectTokens("$..*").OfType<JValue>()
                .Where(v => v.Type == JTokenType.String && v.Parent is JProperty p && p.Name.EndsWith("Type", StringComparison.OrdinalIgnoreCase) && p.Name != "Type")
                .Select(v => (string)v)
                .Where(name => !string.IsNullOrEmpty(name) && !known.Contains(name))
                .Select(name => $"{artifact.Path}: тип «{name}» не найден");
        }

        /// <summary>A dependent against a changed artifact: the change must be valid and keep the name the dependent uses.</summary>
        public JObject ValidateAgainst(JObject request)
        {
            var dependent = KeyOf(request.Pick("Item1") ?? request.Pick("Dependent"));
            var changed = KeyOf(request.Pick("Item2") ?? request.Pick("Key"));
            var payload = request.Pick("Item3", "Payload");
            var errors = Check(changed, payload, out var name);
            if (Find(dependent) == null) errors.Add($"Зависимого {dependent.Path} нет");
            if (payload is JObject p && p.Text("Name") is { Length: > 0 } renamed && !renamed.Equals(changed.TypeName, StringComparison.OrdinalIgnoreCase))
                errors.Add($"{dependent.Path} ссылается на «{changed.TypeName}», а изменение называет его «{renamed}»");
            return Outcome(errors.Distinct().ToList(), new JObject { ["Key"] = dependent.Key });
        }

        public JObject Commit(JObject request)
        {
            var message = request.Text("Message");
            if (string.IsNullOrWhiteSpace(message)) throw new SALCommandException("ValidationFailed", "Нет сообщения коммита");
            var wanted = (request.Pick("Keys") as JArray)?.Select(k => k is JObject o ? KeyOf(o).Path : (string)k).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var committed = new JArray();
            lock (_lock)
                foreach (var artifact in _artifacts.Values.Where(a => a.Origin == "draft" && (wanted == null || wanted.Contains(a.Path))))
                {
                    artifact.Origin = "git";
                    artifact.Base = null;
                    committed.Add(artifact.Path);
                }
            if (committed.Count == 0) throw new SALCommandException("NothingToCommit", "Нет черновиков для коммита");
            var id = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Branch + message + committed + DateTime.UtcNow.Ticks))).ToLowerInvariant();
            return new JObject { ["Commit"] = id[..12], ["Branch"] = Branch, ["Message"] = message, ["Committed"] = committed };
        }

        public JObject LoadBranch(JObject request)
        {
            var branch = request.Text("Branch");
            if (string.IsNullOrWhiteSpace(branch)) throw new SALCommandException("ValidationFailed", "Не задана ветка");
            var force = (bool?)request.Pick("Force") ?? false;
            lock (_lock)
            {
                var drafts = _artifacts.Values.Where(a => a.Origin == "draft").ToList();
                if (drafts.Count > 0 && !force)
                    throw new SALCommandException("DraftsPending", $"В контуре {drafts.Count} черновиков: закоммитьте их или загрузите ветку с Force");
                foreach (var draft in drafts) _artifacts.Remove(draft.Path);
                var previous = Branch;
                Branch = branch;
                LoadedAt = DateTime.UtcNow;
                return new JObject { ["Branch"] = branch, ["Previous"] = previous, ["DraftsDropped"] = drafts.Count, ["Artifacts"] = _artifacts.Count };
            }
        }

        public JObject BranchInfo()
        {
            var artifacts = Artifacts;
            return new JObject
            {
                ["Branch"] = Branch,
                ["Mode"] = Mode,
                ["LoadedAt"] = LoadedAt,
                ["Artifacts"] = artifacts.Count,
                ["Drafts"] = artifacts.Count(a => a.Origin == "draft"),
                ["Protected"] = ProtectedBranches.Contains(Branch)
            };
        }

        public JObject Protection() => new() { ["Branch"] = Branch, ["Protected"] = ProtectedBranches.Contains(Branch), ["Branches"] = new JArray(ProtectedBranches) };

        public JObject Protect(JObject request)
        {
            lock (_lock)
            {
                ProtectedBranches.Clear();
                ProtectedBranches.AddRange((request.Pick("Branches") as JArray ?? new JArray()).Select(b => (string)b).Where(b => !string.IsNullOrEmpty(b)));
            }
            return Protection();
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
        public JObject PermissionsValidate(JObject request)
        {
            var layers = (request.Pick("Layers") as JArray)?.Select(l => (string)l).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var inBundle = Artifacts.Where(a => layers == null || a.Layer == null || layers.Contains(a.Layer)).ToList();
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

        /// <summary>The model migrations of a release: the committed model artifacts.</summary>
        public JObject MigrationsPlan(JObject request)
        {
            var version = request.Text("Version");
            if (string.IsNullOrWhiteSpace(version)) throw new SALCommandException("ValidationFailed", "Не задана версия релиза");
            var models = Artifacts.Where(a => a.Origin == "git" && (a.Category is "MODEL" or "CRUD" || a.Project == "CRUD"))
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
    public class DynamicCommands : IRawCommandHandler
    {
        private readonly DynamicContour _contour;

        public DynamicCommands(DynamicContour contour) => _contour = contour;

        public Task<JObject> Handle(string commandName, JObject command, SALContext context) => Task.FromResult(commandName switch
        {
            "Dynamic.Validate" => _contour.Validate(command),
            "Dynamic.Upsert" => _contour.Upsert(command),
            "Dynamic.DeleteDraft" => _contour.DeleteDraft(command),
            "Dynamic.ArtifactDelete" => _contour.Delete(command),
            "Dynamic.Artifact.Get" => _contour.Get(command),
            "Dynamic.GetDependents" => _contour.Dependents(command),
            "Dynamic.Recompile" => _contour.Recompile(command),
            "Dynamic.ValidateAgainst" => _contour.ValidateAgainst(command),
            "Dynamic.Commit" => _contour.Commit(command),
            "Dynamic.LoadBranch" => _contour.LoadBranch(command),
            "Dynamic.BranchInfo" => _contour.BranchInfo(),
            "Dynamic.Protection.Get" => _contour.Protection(),
            "Dynamic.Contour.Protection" => _contour.Protect(command),
            "Dynamic.RepoSnapshot" => DynamicContour.RepoSnapshot(command),
            "Dynamic.Permissions.Validate" => _contour.PermissionsValidate(command),
            "Dynamic.Release.MigrationsPlan" => _contour.MigrationsPlan(command),
            _ => throw new SALCommandException("CommandNotFound", $"Команда '{commandName}' не обслуживается")
        });
    }
}
