/*
 * Reads, without writing anything, the commits and changed files that an issue's branch adds on
 * top of its base branch in each layer and code repository of the issue's project. The stages run
 * as a fixed chain: the issue, then the project's layer links, then the layers that have a
 * repository URL, then the code repositories named on the issue. Each stage stores its result in
 * Context, and the next stage's request is built from it. A shell script on a build agent clones
 * each repository at the issue branch and prints three base64 blocks. The final stage decodes
 * these into Context.Commits and Context.Changes, which Success returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using CRUD.Models.Issue;
using CRUD.Models.Layer;
using CRUD.Models.ProjectLayer;
using CRUD.Models.AdapterRepository;
using Newtonsoft.Json.Linq;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Common.Tasks.Changes.Get")]
    public class HubCommonTasksChangesGet : BaseTypedProcess<HubCommonTasksChangesGetInitObject, HubCommonTasksChangesGetContext, HubCommonTasksChangesGetProcessResult>, IProcessScript
    {
        public HubCommonTasksChangesGet(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        /// <summary>
        /// Read-эндпоинт: коммиты задачи и файлы задачи. Слои читаются по имени ветки задачи
        /// в каждом репозитории проекта; только чтение, ничего не создаётся. Порядок коммитов —
        /// как у git: новейшие первыми.
        /// </summary>
        public StartDefinition Start()
        {
            // Start carries no data of its own and passes control straight to IssueGet, so Context
            // is empty until that stage has run.
            var questions = new StartDefinition("Start")
            {
                GetNextStage = () => IssueGet
            };

            return questions;
        }

        public EndDefinition Failed()
        {
            return new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error)
            };
        }

        public EndDefinition Success()
        {
            // Commits and Changes are both set in IssueGet before any later stage runs, so the
            // result never carries a null array when the chain reaches this point.
            return new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(
                    new HubCommonTasksChangesGetProcessResult
                    {
                        Commits = Context.Commits,
                        Changes = Context.Changes
                    })
            };
        }

        public CRUDGet<IssueEntity> IssueGet()
        {
            return new CRUDGet<IssueEntity>("Получаем задачу")
            {
                GetData = stage => new CRUDGetRequest
                {
                    Id = InitObject.IssueId
                },
                GetNextStage = result =>
                {
                    Context.Issue = result.Model;
                    // A hotfix branches from master and every other kind from dev. For example,
                    // Kind "feature" gives "dev", and the script then compares the layers against
                    // origin/dev.
                    Context.BaseBranch = Context.Issue.Kind == "hotfix" ? "master" : "dev";
                    // Both arrays start empty so that ChangesRead can append commits and Success
                    // has valid arrays to return. Changes is replaced as a whole once the script
                    // output has been parsed.
                    Context.Commits = new JArray();
                    Context.Changes = new JArray();
                    return ProjectLayersGet;
                }
            };
        }

        public CRUDQuery<ProjectLayerEntity> ProjectLayersGet()
        {
            return new CRUDQuery<ProjectLayerEntity>("Получаем связи слоёв")
            {
                GetData = stage => new CRUDQueryRequest
                {
                    Filter = QB.Filter("And",
                        QB.Condition("long", "ProjectId", "Equal", Context.Issue.ProjectId))
                },
                GetNextStage = result =>
                {
                    // This holds one layer id per link row, in query order, and LayersGet uses it
                    // as its In list.
                    Context.LayerIds = result.Models.Select(x => x.LayerId).ToArray();
                    return LayersGet;
                }
            };
        }

        public CRUDQuery<LayerEntity> LayersGet()
        {
            return new CRUDQuery<LayerEntity>("Получаем слои проекта")
            {
                GetData = stage => new CRUDQueryRequest
                {
                    Filter = QB.Filter("And",
                        QB.Condition("long[]", "Id", "In", Context.LayerIds),
                        QB.Condition("string", "Repo", "IsNotNull", null),
                        QB.Condition("string", "Repo", "NotEqual", "")
                    )
                },
                GetNextStage = result =>
                {
                    Context.Layers = result.Models;
                    return RepositoriesGet;
                }
            };
        }

        public CRUDQuery<AdapterRepositoryEntity> RepositoriesGet()
        {
            return new CRUDQuery<AdapterRepositoryEntity>("Получаем репозитории кода задачи")
            {
                GetData = stage => new CRUDQueryRequest
                {
                    Filter = QB.Filter("And",
                        QB.Condition("string[]", "Name", "In", Context.Issue.Repositories?.ToObject<string[]>() ?? new string[0]))
                },
                GetNextStage = result =>
                {
                    Context.Repositories = result.Models;
                    return ChangesRead;
                }
            };
        }

        public ScriptDefinition ChangesRead()
        {
            // Arguments are the issue branch followed by triples of name, URL and base. A triple
            // whose remote lacks the branch is logged and produces no output. Commit records use
            // 0x1F between fields and 0x1E between records. Diff rows are prefixed with the name
            // and a tab. Each SHA row holds the name, the merge base and the head.
            return new ScriptDefinition("Коммиты и файлы ветки задачи")
            {
                Script = @"set -euo pipefail
BRANCH=""$1""; shift 1
TMP=$(mktemp -d)
trap 'rm -rf ""$TMP""' EXIT
: > ""$TMP/changes.raw""
: > ""$TMP/diff.raw""
: > ""$TMP/shas.raw""
# Тройки: имя (слоя или репозитория кода), репозиторий, основа (dev/master у слоя, MainBranch у кода)
while [ $# -ge 3 ]; do
    NAME=""$1""; REPO=""$2""; BASE=""$3""; shift 3
    AUTH=$(printf %s ""$REPO"" | sed ""s|https://|https://oauth2:${GIT_TOKEN}@|"")
    if ! git ls-remote --heads ""$AUTH"" ""$BRANCH"" | grep -q .; then
        echo ""$NAME: ветки $BRANCH нет""
        continue
    fi
    git clone --quiet --branch ""$BRANCH"" ""$AUTH"" ""$TMP/$NAME""
    # Всё, что задача добавила поверх базы: коммиты (не в базе) и файлы от точки
    # ответвления (три точки — движение базы после ответвления не считается).
    # SHA точки ответвления и головы — границы снимка: дифф по ним читается и после
    # слияния ветки в базу, и после её удаления
    MB=$(git -C ""$TMP/$NAME"" merge-base ""origin/$BASE"" HEAD)
    HEAD_SHA=$(git -C ""$TMP/$NAME"" rev-parse HEAD)
    git -C ""$TMP/$NAME"" log --pretty=format:""$NAME%x1f%H%x1f%an%x1f%aI%x1f%s%x1e"" ""origin/$BASE..HEAD"" >> ""$TMP/changes.raw""
    git -C ""$TMP/$NAME"" diff --name-status ""$MB"" HEAD | sed ""s/^/$NAME\t/"" >> ""$TMP/diff.raw""
    printf '%s\t%s\t%s\n' ""$NAME"" ""$MB"" ""$HEAD_SHA"" >> ""$TMP/shas.raw""
    echo ""$NAME: коммитов $(git -C ""$TMP/$NAME"" rev-list --count ""origin/$BASE..HEAD""), файлов $(git -C ""$TMP/$NAME"" diff --name-status ""$MB"" HEAD | wc -l)""
done
echo ""CHANGES_B64=$(base64 -w0 ""$TMP/changes.raw"")""
echo ""DIFF_B64=$(base64 -w0 ""$TMP/diff.raw"")""
echo ""SHAS_B64=$(base64 -w0 ""$TMP/shas.raw"")""",
                GetData = stage =>
                {
                    // The script is handled by the server agent named here rather than run
                    // in-process.
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = "builder_main";
                    // Layers come first, and each gives (Name, Repo, BaseBranch). Repositories
                    // follow, each with its own MainBranch. A layer "core" on the dev base becomes
                    // the arguments "core", its URL, "dev".
                    var pairs = Context.Layers.SelectMany(l => new[] { l.Name, l.Repo, Context.BaseBranch })
                        .Concat(Context.Repositories.SelectMany(r => new[] { r.Name, r.Repo, r.MainBranch }));
                    // args[0] is read by the script as BRANCH. The GIT_TOKEN secret is what the
                    // script inserts into each https URL, and the agent allows the run two
                    // minutes.
                    return new
                    {
                        args = new[] { Context.Issue.Branch }.Concat(pairs).ToArray(),
                        secrets = new[] { "GIT_TOKEN" },
                        logStreamName = $"task_{Context.Issue.Id}_get",
                        logStreamKey = "ChangesRead",
                        expiration = "00:02:00"
                    };
                },
                GetNextStage = () =>
                {
                    // A failed script run stops the process with an exception instead of returning
                    // partial results.
                    if (!(bool)Result["Success"])
                        throw new InvalidOperationException("Скрипт билдера завершился ошибкой — смотреть лог (аномалия, Manual)");

                    var files = new JArray();
                    var baseShas = new Dictionary<string, string>();
                    var headShas = new Dictionary<string, string>();
                    // Only the lines present in LogTail are scanned, so the base64 lines must
                    // appear there to be parsed.
                    foreach (var line in ((string)Result["LogTail"]).Split('\n'))
                    {
                        if (line.StartsWith("CHANGES_B64=") && line.Length > "CHANGES_B64=".Length)
                        {
                            var raw = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring("CHANGES_B64=".Length).Trim()));
                            foreach (var rec in raw.Split('\u001E'))
                            {
                                if (string.IsNullOrWhiteSpace(rec)) continue;
                                // Field order follows the log format: name, full SHA, author name,
                                // strict ISO author date, subject. git log ends each record with a
                                // newline after the 0x1E separator, so every record after the
                                // first begins with "\n". That is why the name field is trimmed.
                                var p = rec.Split('\u001F');
                                Context.Commits.Add(JObject.FromObject(new { Layer = p[0].Trim(), Sha = p[1], Author = p[2], Date = p[3], Message = p[4] }));
                            }
                        }
                        if (line.StartsWith("DIFF_B64=") && line.Length > "DIFF_B64=".Length)
                        {
                            var raw = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring("DIFF_B64=".Length).Trim()));
                            foreach (var row in raw.Split('\n'))
                            {
                                if (string.IsNullOrWhiteSpace(row)) continue;
                                // Columns are the name, the status, then the path. For example,
                                // "core\tM\tSOURCES/PROCESS/Foo/Bar.cs" is parsed as modified, and
                                // a rename row such as "core\tR100\told\tnew" takes the new path
                                // from column 3.
                                var c = row.Split('\t');
                                var layer = c[0].Trim();
                                var statusCode = c[1].Trim();
                                var path = c[statusCode.StartsWith("R") ? 3 : 2].Trim();
                                // Any status code other than A, D or R is reported as "modified".
                                var status = statusCode.StartsWith("A") ? "added"
                                           : statusCode.StartsWith("D") ? "deleted"
                                           : statusCode.StartsWith("R") ? "renamed" : "modified";
                                var seg = path.Split('/');
                                // A file counts as data when its path has at least four segments
                                // under MODELS or SOURCES. "SOURCES/PROCESS/Foo/Bar.cs" gives Type
                                // "PROCESS" and Entity "Bar". A name with a leading dot, such as
                                // ".keep", gives an empty Entity because dot must be greater than
                                // 0.
                                var isData = seg.Length >= 4 && (seg[0] == "MODELS" || seg[0] == "SOURCES");
                                var file = seg[seg.Length - 1];
                                var dot = file.LastIndexOf('.');
                                files.Add(JObject.FromObject(new
                                {
                                    Layer = layer,
                                    FilePath = path,
                                    Status = status,
                                    Type = isData ? seg[1] : "",
                                    Entity = isData && dot > 0 ? file.Substring(0, dot) : ""
                                }));
                            }
                        }
                    }
                    // Снимки слоёв: SHA точки ответвления (т.е. внутри основы) и головы ветки
                    foreach (var line in ((string)Result["LogTail"]).Split('\n'))
                    {
                        // SHA rows are read in a separate pass so that both maps are complete
                        // before Changes is built. Rows with fewer than three columns, including
                        // the empty trailing line, are skipped by the length check.
                        if (!line.StartsWith("SHAS_B64=") || line.Length <= "SHAS_B64=".Length) continue;
                        var raw = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring("SHAS_B64=".Length).Trim()));
                        foreach (var row in raw.Split('\n'))
                        {
                            var c = row.Split('\t');
                            // If a name appears twice, the later row wins in both maps.
                            if (c.Length >= 3) { baseShas[c[0].Trim()] = c[1].Trim(); headShas[c[0].Trim()] = c[2].Trim(); }
                        }
                    }

                    // Участники ветки: репозитории кода — всегда, даже без коммитов и файлов; слои — только с файлами
                    var throughLayers = Context.Layers.Select(l => (l.Name, Kind: "layer", Base: Context.BaseBranch));
                    // Layers come before repositories, so Changes lists them in that order, each
                    // in its Context order.
                    var members = throughLayers.Concat(Context.Repositories.Select(r => (r.Name, Kind: "repository", Base: r.MainBranch)));
                    // When a name has no SHA row, which happens when its branch was missing,
                    // BaseCommit falls back to the base branch name and HeadCommit falls back to
                    // the issue branch name. Each entry's Files holds only the rows whose Layer
                    // equals its name.
                    Context.Changes = new JArray(members
                        .Where(t => t.Kind == "repository" || files.OfType<JObject>().Any(f => (string)f["Layer"] == t.Name))
                        .Select(t => JObject.FromObject(new
                        {
                            Layer = t.Name,
                            Kind = t.Kind,
                            BaseCommit = baseShas.GetValueOrDefault(t.Name) ?? t.Base,
                            HeadCommit = headShas.GetValueOrDefault(t.Name) ?? Context.Issue.Branch,
                            Files = new JArray(files.OfType<JObject>().Where(f => (string)f["Layer"] == t.Name))
                        })));
                    return Success;
                }
            };
        }

        /// <summary>
        /// These explicit interface members forward to the base class implementations, so the
        /// process runner reaches context, session and results through IProcessScript.
        /// </summary>
        JObject IProcessScript.GetContext() => GetContext();

        JObject IProcessScript.GetSession() => GetSession();

        void IProcessScript.Clear() => this.Clear();

        void IProcessScript.SetResult(StageResult result) => this.SetResult(result);

        void IProcessScript.SetContext(JObject context) => this.SetContext(context);

        void IProcessScript.SetSession(JObject session) => this.SetSession(session);
    }
}
