/*
 * Works out, for one project and optionally one task, which git commit each repository-backed
 * layer of the project should be read from, then lists the model files at those commits. The
 * stages form a chain and pass data through Context. Start loads the issue only when an IssueId is
 * given. ProjectLayersGet and LayersGet narrow the set to layers that have a repository and, if
 * requested, a given name. RefsPrepare turns the issue state into name/repo/want/base quadruples,
 * FilesRead runs a shell script on a build agent and parses its LAYER lines into refs and
 * artifacts, and PrepareData attaches FPH method names to process artifacts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CRUD.Core.Contract;
using CRUD.Models.Issue;
using CRUD.Models.Layer;
using CRUD.Models.ProjectLayer;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using ELTATIX.Sources.MODEL;
using ProcessAttribute = ELTATIX.Common.Definitions.Process.ProcessAttribute;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>Артефакты слоёв в том состоянии, из которого читают проектирование: в задаче — её диффовый коммит слоя до остановки, в остальных случаях — основа (dev, для hotfix master)</summary>
    [Process("Hub.Layers.Artifacts.Query")]
    public class HubLayersArtifactsQuery : BaseTypedProcess<HubLayersArtifactsQueryInitObject, HubLayersArtifactsQueryContext, HubLayersArtifactsQueryProcessResult>, IProcessScript
    {
        /// <summary>Конструктор</summary>
        public HubLayersArtifactsQuery(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer => "platform";
        public override JournalMode Journal => JournalMode.Manual;

        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start");

            stage.GetNextStage = () =>
            {
                // Without an issue the issue stage is skipped and Context.Issue stays null, so
                // RefsPrepare later falls back to the base branch for every layer.
                if (InitObject.IssueId.HasValue) return IssueGet;
                else return ProjectLayersGet;
            };

            return stage;
        }

        public EndDefinition Failed()
        {
            var stage = new EndDefinition("Failed");

            stage.GetData = _ => FailedResult(Error);

            return stage;
        }

        public EndDefinition Success()
        {
            var stage = new EndDefinition("Success");

            // Refs and Items are filled only by FilesRead, so this result relies on the chain
            // having passed through it; by this point PrepareData has already merged the method
            // lists into Items.
            stage.GetData = _ => SuccessResult(new HubLayersArtifactsQueryProcessResult { Refs = Context.Refs, Items = Context.Items });

            return stage;
        }

        /// <summary>Получаем задачу</summary>
        public CRUDGet<IssueEntity> IssueGet()
        {
			var stage = new CRUDGet<IssueEntity>("Получаем задачу");

            stage.GetData = _ => new CRUDGetRequest { Id = InitObject.IssueId };

            stage.GetNextStage = result => {
                Context.Issue = result.Model;
                return ProjectLayersGet;
            };

            // Only a missing entity is rewritten to TaskNotFound and routed to Failed; for any
            // other error code this returns null and leaves Error as the request produced it.
            stage.GetNextErrorStage = () =>
            {
                if (Error.Code == "EntityNotFound")
                {
                    Error = SAL.Abstractions.SALError.Create("TaskNotFound", $"Задачи #{InitObject.IssueId} нет");
                    return Failed;
                }
                return null;
            };

			return stage;
        }

        /// <summary>Получаем связи слоёв проекта</summary>
        public CRUDQuery<ProjectLayerEntity> ProjectLayersGet()
        {
            var stage = new CRUDQuery<ProjectLayerEntity>("Получаем связи слоёв проекта");

            stage.GetData = _ => new CRUDQueryRequest
            {
                Filter = QB.Filter("And", QB.Condition("long", "ProjectId", "Equal", InitObject.ProjectId))
            };

            stage.GetNextStage = result => {
                // Link rows are not deduplicated here; an empty array makes the In condition in
                // LayersGet match nothing, which then ends in LayerNotInProject.
                Context.LayerIds = result.Models.Select(x => x.LayerId).ToArray();
                return LayersGet;
            };

			return stage;
        }

        /// <summary>Получаем слои проекта</summary>
        public CRUDQuery<LayerEntity> LayersGet()
        {
			var stage = new CRUDQuery<LayerEntity>("Получаем слои проекта");

            stage.GetData = _ => {
                // Layers with an empty Repo are excluded, because FilesRead needs a repository URL
                // to clone for each layer it is given.
                var conditions = new List<object> {
                    QB.Condition("long[]", "Id", "In", Context.LayerIds),
                    QB.Condition("string", "Repo", "NotEqual", "")
                };
                // An empty or null Layer means all project layers, while a name narrows the result
                // to at most that layer; ordering by Id keeps the script arguments and the parsed
                // output in a stable order.
                if (!string.IsNullOrEmpty(InitObject.Layer)) conditions.Add(QB.Condition("string", "Name", "Equal", InitObject.Layer));
                return new CRUDQueryRequest
                {
                    Filter = QB.Filter("And", conditions.ToArray()),
                    OrderBy = new SAL.Schema.Filters.OrderBy { Name = "Id" }
                };
            };

            stage.GetNextStage = result => {
                Context.Layers = result.Models;
                // The error text tells apart a project with no repo-backed layers from a requested
                // layer name that is not among them.
                if (Context.Layers.Length == 0)
                {
                    Error = SAL.Abstractions.SALError.Create(
                        "LayerNotInProject",
                        string.IsNullOrEmpty(InitObject.Layer)
                            ? $"У проекта {InitObject.ProjectId} нет слоёв с репозиторием"
                            : $"Слоя {InitObject.Layer} нет в проекте {InitObject.ProjectId}");
                    return Failed;
                }
                return RefsPrepare;
            };

			return stage;
        }

        /// <summary>Откуда читаем слои</summary>
        public TransformDefinition RefsPrepare()
        {
        var stage = new TransformDefinition("Откуда читаем слои");

        stage.GetNextStage = () =>
        {
            var issue = Context.Issue;
            // Source defaults to task when an issue was loaded and to base otherwise; an explicit
            // Source such as base overrides a loaded issue, so every want stays empty.
            var source = string.IsNullOrEmpty(InitObject.Source) ? (issue != null ? "task" : "base") : InitObject.Source;
            // Only hotfix tasks read from master; with no issue, Kind is null and the base is dev.
            Context.BaseBranch = issue?.Kind == "hotfix" ? "master" : "dev";
            var scriptArgs = new List<string>();
            foreach (var layer in Context.Layers)
            {
                // Задачная точка слоя — диффовый коммит до остановки; задачи в работе и на код-ревью
                // читаются с ветки, как и слои без диффа. Не из задачи — пусто (скрипт возьмёт основу)
                var want = "";
                // An open task, or one without a branch, keeps an empty want, which the script
                // turns into the base branch.
                if (source == "task" && issue != null && issue.Status != "open" && !string.IsNullOrEmpty(issue.Branch))
                {
                    var change = issue.ArtifactChanges?.OfType<Newtonsoft.Json.Linq.JObject>()
                        .FirstOrDefault(x => (string)x["Layer"] == layer.Name);
                    // Example: a task in code_review whose layer change has HeadCommit abc123
                    // reads its branch, while the same task in any status other than open,
                    // in_progress or code_review reads abc123; a layer with no ArtifactChanges
                    // entry or an empty HeadCommit reads the branch.
                    want = issue.Status is "in_progress" or "code_review" || change == null
                        || string.IsNullOrEmpty((string)change["HeadCommit"]) ? issue.Branch : (string)change["HeadCommit"];
                }
                // Arguments go out as flat quadruples in layer order (name, repo, want, base),
                // matching the script's shift 4 loop; an empty want is still passed so the
                // positions stay aligned.
                scriptArgs.AddRange(new[] { layer.Name, layer.Repo, want, Context.BaseBranch });
            }
            Context.ScriptArgs = scriptArgs.ToArray();

            return FilesRead;
        };

            return stage;
        }

        /// <summary>Артефакты слоёв в git</summary>
        public ScriptDefinition FilesRead()
        {
        var stage = new ScriptDefinition("Артефакты слоёв в git");

        // The token goes only into the clone and fetch URL, and the stored origin is reset to the
        // plain repo URL. flock on a per-layer lock file serialises clone and fetch of the shared
        // bare cache. A want that does not resolve to a commit in the cache falls back to the base
        // and is reported as kind base. git grep exits non-zero when nothing matches, so || true
        // keeps set -e from aborting the loop.
        stage.Script = @"set -euo pipefail
mkdir -p /var/lib/builder/diffcache
OUT=$(mktemp)
trap 'rm -f ""$OUT""' EXIT
# Четвёрки: слой, репозиторий, точка задачи (ветка или sha; пусто — нет), основа (dev/master)
while [ $# -ge 4 ]; do
    NAME=""$1""; REPO=""$2""; WANT=""$3""; BASE=""$4""; shift 4
    AUTH=$(printf %s ""$REPO"" | sed ""s|https://|https://oauth2:${GIT_TOKEN}@|"")
    # Кэш-клон общий с диффами задач и релизов; под замком — параллельные чтения не делят ссылки
    CACHE=""/var/lib/builder/diffcache/$NAME.git""
    (
        flock 9
        if [ ! -d ""$CACHE"" ]; then
            git clone --bare --quiet ""$AUTH"" ""$CACHE""
        fi
        git -C ""$CACHE"" remote set-url origin ""$REPO""
        git -C ""$CACHE"" fetch --quiet --prune ""$AUTH"" '+refs/heads/*:refs/heads/*'
    ) 9>""$CACHE.lock""
    REF=""$BASE""; KIND=""base""
    if [ -n ""$WANT"" ] && git -C ""$CACHE"" rev-parse --verify --quiet ""$WANT^{commit}"" >/dev/null; then
        REF=""$WANT""; KIND=""task""
    fi
    SHA=$(git -C ""$CACHE"" rev-parse ""$REF^{commit}"")
    # Пути моделей и верхние поля процессов (Name) и методов (Method, ProcessName) — по ним читаемые имена
    git -C ""$CACHE"" ls-tree -r --name-only ""$SHA"" -- MODELS > ""$OUT""
    git -C ""$CACHE"" grep -E '^  ""(Name|Method|ProcessName)"": ' ""$SHA"" -- MODELS/ELTATIX/PROCESS MODELS/FPH/FRONT >> ""$OUT"" || true
    echo ""LAYER $NAME $REF $SHA $KIND $(base64 -w0 ""$OUT"")""
done";

            stage.GetData = _ => {
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = "builder_main";
                // Names lists GIT_TOKEN, the variable the script expands into the fetch URL;
                // Timeout bounds the whole run over all layers.
                return new { Args = Context.ScriptArgs, Names = new[] { "GIT_TOKEN" }, ScriptName = "layers_artifacts", ScriptFunction = "FilesRead", Timeout = "00:02:00" };
            };

            stage.GetNextStage = () => {
                Context.Refs = new List<LayerRef>();
                Context.Items = new List<LayerArtifact>();
                var prefix = "LAYER ";
                // Only lines that begin with LAYER are parsed; any other output in the log tail is
                // ignored.
                foreach (var line in ((string)Result["LogTail"]).Split('\n'))
                {
                    if (line.StartsWith(prefix))
                    {
                        var head = line.Trim().Split(' ');
                        var layerName = head[1];
                        var sha = head[3];
                        // The parts are LAYER, name, ref, sha, kind and base64. When both git
                        // commands print nothing, the base64 is empty and echo leaves a trailing
                        // space; Trim removes it, the split yields five parts, and pathsText
                        // becomes empty.
                        var pathsText = head.Length > 5 ? Encoding.UTF8.GetString(System.Convert.FromBase64String(head[5])) : "";
                        Context.Refs.Add(new LayerRef
                        {
                            Layer = layerName,
                            Ref = head[2],
                            Commit = sha,
                            Task = head[4] == "task"
                        });
                        // Верхние поля файлов из вывода git grep: sha:путь:  "Поле": "Значение"<запятая>
                        var fields = new Dictionary<string, Dictionary<string, string>>();
                        // git grep on a commit prefixes each hit with that sha and a colon, which
                        // separates grep hits from the plain ls-tree paths in the same decoded
                        // text.
                        var fieldPrefix = sha + ":";
                        foreach (var field in pathsText.Split('\n'))
                        {
                            if (!field.StartsWith(fieldPrefix)) continue;
                            var rest = field.Substring(fieldPrefix.Length);
                            // The first colon after the sha ends the path, so this parsing assumes
                            // that model paths contain no colon.
                            var colon = rest.IndexOf(':');
                            var filePath = rest.Substring(0, colon);
                            var entry = rest.Substring(colon + 1).Trim().TrimEnd(',');
                            var keyEnd = entry.IndexOf("\":", System.StringComparison.Ordinal);
                            // Example: the line sha:MODELS/ELTATIX/PROCESS/Foo.json:  "Name":
                            // "Foo.Bar", gives path MODELS/ELTATIX/PROCESS/Foo.json, entry "Name":
                            // "Foo.Bar" and key Name, and JToken.Parse turns the quoted remainder
                            // into Foo.Bar.
                            var key = entry.Substring(1, keyEnd - 1);
                            var val = JToken.Parse(entry.Substring(keyEnd + 2).Trim()).ToString();
                            if (!fields.ContainsKey(filePath)) fields[filePath] = new Dictionary<string, string>();
                            // If the same key appears twice in one file, the last value seen is
                            // kept.
                            fields[filePath][key] = val;
                        }
                        foreach (var itemPath in pathsText.Split('\n'))
                        {
                            // This loop reads the same text again but keeps only ls-tree paths of
                            // the form MODELS/project/category/name.json. Grep lines fail the
                            // check because their first segment starts with the sha, and deeper or
                            // shallower paths are dropped.
                            var parts = itemPath.Trim().Split('/');
                            if (parts.Length != 4 || parts[0] != "MODELS" || !parts[3].EndsWith(".json")) continue;
                            var path = itemPath.Trim();
                            // Files outside the grepped directories, or without matching top-level
                            // lines, get an empty field set and so no ProcessName.
                            var f = fields.ContainsKey(path) ? fields[path] : new Dictionary<string, string>();
                            var item = new LayerArtifact
                            {
                                Layer = layerName,
                                Project = parts[1],
                                Category = parts[2],
                                Name = parts[3].Substring(0, parts[3].Length - ".json".Length)
                            };
                            // Процессы: ELTATIX/PROCESS, имя процесса — Name; остальные ELTATIX-артефакты имён процессов не несут
                            if (item.Project == "ELTATIX" && item.Category == "PROCESS" && f.ContainsKey("Name"))
                                item.ProcessName = f["Name"];
                            // Методы: каждый FPH-артефакт — одна декларация метода (свой файл), её имя процесса — ProcessName
                            if (item.Project == "FPH" && f.ContainsKey("Method"))
                            {
                                // An FPH file without ProcessName still records its method, but it
                                // is left out of the grouping in PrepareData.
                                item.ProcessName = f.ContainsKey("ProcessName") ? f["ProcessName"] : null;
                                item.Fph.Add(f["Method"]);
                            }
                            Context.Items.Add(item);
                        }
                    }
                }

                return PrepareData;
            };

			return stage;
        }

        /// <summary>Подготовка данных</summary>
        public TransformDefinition PrepareData()
        {
        var stage = new TransformDefinition("Подготовка данных");

        // Methods from every layer and every read ref are pooled by process name and sorted, so a
        // process item also sees methods declared in other layers; duplicates are kept.
        stage.GetNextStage = () =>
        {
            // К процессным артефактам — методы процесса со всех слоёв, по всем прочитанным точкам
            var fphByProcess = Context.Items
                .Where(x => x.Project == "FPH" && !string.IsNullOrEmpty(x.ProcessName))
                .GroupBy(x => x.ProcessName)
                .ToDictionary(g => g.Key, g => g.SelectMany(x => x.Fph).OrderBy(x => x).ToList());
            // Each matching process item receives the same list instance for its process name, so
            // items with equal names across layers share one list.
            foreach (var item in Context.Items.Where(x => x.Project == "ELTATIX" && x.Category == "PROCESS" && x.ProcessName != null))
                if (fphByProcess.ContainsKey(item.ProcessName)) item.Fph = fphByProcess[item.ProcessName];

            return Success;
        };

			return stage;
        }
    }
}
