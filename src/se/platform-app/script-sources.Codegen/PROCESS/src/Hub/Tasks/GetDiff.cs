/*
 * Compares one file of a task at two commits and returns both texts with the commit hashes. The
 * stages run in a fixed order, each choosing the next: Start loads the issue and checks its branch
 * and the requested path. Then either the code-repository registry or a layer record supplies the
 * repository address and base ref. RefsPrepare picks the commit bounds, and DiffGet runs a shell
 * script on a builder agent that reads the file at both bounds. All stages share state through
 * Context, and any rejected check sets Error and ends in Failed.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

using SAL.Abstractions;
using SAL.Schema.Filters;

using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

using ELTATIX.Script.Helpers;

using CRUD.Core.Contract;

using CRUD.Models.Issue;
using CRUD.Models.Layer;
using CRUD.Models.AdapterRepository;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Спека карточки, встык «Сравнить» второго файла.
    /// Файл в диффе — только из репозитория кода: diffs.release.layer лишён смысла — он
    /// сравнивал базу СУБД, которая по проекту одна и та же у всех воркспейсов (лаборатория
    /// это и обнаружила — row 894). Код задачи — её ветка; «Сравнить» фиксирует границы в
    /// ArtifactChanges ({Layer, BaseCommit, HeadCommit}) — пара держит сравнение, даже когда
    /// задачу уже выкатили.
    /// </summary>
    [Process("Hub.Tasks.GetDiff")]
    public class HubTasksGetDiff : BaseTypedProcess<HubTasksGetDiffInitObject, HubTasksGetDiffContext, HubTasksGetDiffProcessResult>, IProcessScript
    {
        public HubTasksGetDiff(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer => "platform";

        /// <summary>
        /// Entry stage; its only next step is loading the issue.
        /// </summary>
        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start");
            stage.GetNextStage = () => IssueGet;
            return stage;
        }

        /// <summary>
        /// Terminal stage for every rejected check; it returns whatever Error the preceding stage
        /// assigned.
        /// </summary>
        public EndDefinition Failed()
        {
            var stage = new EndDefinition("Failed");
            stage.GetData = (EndData stage) =>
            {
                return FailedResult(Error);
            };
            return stage;
        }

        /// <summary>
        /// Layer and Path are echoed from the input, while the commits and file texts come from
        /// what DiffGet parsed; Before and After are empty strings when the file did not exist at
        /// that commit.
        /// </summary>
        public EndDefinition Success()
        {
            var stage = new EndDefinition("Success");
            stage.GetData = (EndData stage) =>
            {
                return SuccessResult(new HubTasksGetDiffProcessResult
                {
                    Layer = InitObject.Layer,
                    Path = InitObject.Path,
                    BaseCommit = Context.BaseCommit,
                    HeadCommit = Context.HeadCommit,
                    Before = Context.Before,
                    After = Context.After
                });
            };
            return stage;
        }

        public CRUDGet<IssueEntity> IssueGet()
        {
            var stage = new CRUDGet<IssueEntity>("Получаем задачу");

            stage.GetData = (CRUDData stage) =>
            {
                return new CRUDGetRequest { Id = InitObject.IssueId };
            };

            stage.GetNextStage = (CRUDModelResult<IssueEntity> result) =>
            {
                Context.Issue = result.Model;
                // BaseBranch is decided here for every task but read only by LayerGet: kind
                // "hotfix" gives "master", and any other kind, null included, gives "dev".
                Context.BaseBranch = Context.Issue.Kind == "hotfix" ? "master" : "dev";

                // Rejects a task with no branch, and also an open task whose ArtifactChanges is
                // null or empty; an open task with at least one recorded entry, or a task in any
                // other status that has a branch, goes on.
                if (string.IsNullOrEmpty(Context.Issue.Branch) || (Context.Issue.Status == "open" && !(Context.Issue.ArtifactChanges?.Count > 0)))
                {
                    Error = SALError.Create("TaskHasNoBranch", $"У задачи #{Context.Issue.Id} ещё нет ветки — сравнивать нечего");
                    return Failed;
                }
                // The path must start with a letter, digit or underscore and contain only those
                // plus dot, dash and slash, with no ".." anywhere: "src/a.cs" passes, "/etc/x" and
                // "../a" fail the pattern, and "a/../b" fails the Contains check. It is later
                // passed to the script as the file part of a git object name.
                if (string.IsNullOrEmpty(InitObject.Path) || !Regex.IsMatch(InitObject.Path, "^[A-Za-z0-9_][A-Za-z0-9_.\\-/]*$") || InitObject.Path.Contains(".."))
                {
                    Error = SALError.Create("PathInvalid", $"Путь {InitObject.Path} не похож на путь файла слоя");
                    return Failed;
                }
                // Only the exact Kind "repository" goes to the code-repository registry; any other
                // value, null included, is looked up as a layer.
                return InitObject.Kind == "repository" ? RepositoryGet : LayerGet;
            };

            stage.GetNextErrorStage = () =>
            {
                // Only a missing issue is translated into TaskNotFound; for every other error code
                // null is returned and Error is left as it was.
                if (Error.Code == "EntityNotFound")
                {
                    Error = SALError.Create("TaskNotFound", $"Задачи #{InitObject.IssueId} нет");
                    return Failed;
                }
                return null;
            };

            return stage;
        }

        public CRUDQuerySingle<AdapterRepositoryEntity> RepositoryGet()
        {
            var stage = new CRUDQuerySingle<AdapterRepositoryEntity>("Получаем репозиторий кода");

            stage.GetData = (CRUDData stage) =>
            {
                return new CRUDQuerySingleRequest
                {
                    Filter = (FilterNode)QB.Filter("And", QB.Condition("string", "Name", "Equal", InitObject.Layer)),
                    Default = true
                };
            };

            stage.GetNextStage = (CRUDModelResult<AdapterRepositoryEntity> result) =>
            {
                var repository = result.Model;
                if (repository == null)
                {
                    Error = SALError.Create("RepositoryUnknown", $"Репозитория {InitObject.Layer} нет в реестре кода");
                    return Failed;
                }

                // Here the base ref is the repository's own MainBranch, not the hotfix/dev choice
                // made in IssueGet.
                Context.Repo = repository.Repo;
                Context.BaseRef = repository.MainBranch;
                return RefsPrepare;
            };

            return stage;
        }

        /// <summary>
        /// Границы сравнения: накопленная пара из ArtifactChanges (у запоздалого репозитория
        /// она обязана держаться — коммиты ветки), иначе main..ветка.
        /// </summary>
        public TransformDefinition RefsPrepare()
        {
            var stage = new TransformDefinition("Границы сравнения");
            stage.GetNextStage = () =>
            {
                // Non-JObject entries are skipped, and the first entry whose Layer equals the
                // input Layer wins; later duplicates for the same layer are ignored.
                var pair = Context.Issue.ArtifactChanges?.OfType<JObject>().FirstOrDefault(x => (string)x["Layer"] == InitObject.Layer);
                // Both commits must be non-empty for the recorded pair to be used; an entry with
                // BaseCommit set but HeadCommit empty falls back to branch mode.
                if (pair != null && !string.IsNullOrEmpty((string)pair["BaseCommit"]) && !string.IsNullOrEmpty((string)pair["HeadCommit"]))
                {
                    Context.FromRef = (string)pair["BaseCommit"];
                    Context.ToRef = (string)pair["HeadCommit"];
                    Context.Mode = "sha";
                }
                else
                {
                    // Branch mode: for a layer task with Kind "hotfix" and Branch "feature-1" this
                    // gives FromRef "master" and ToRef "feature-1"; the script then narrows
                    // FromRef to the merge base.
                    Context.FromRef = Context.BaseRef;
                    Context.ToRef = Context.Issue.Branch;
                    Context.Mode = "branch";
                }
                return DiffGet;
            };
            return stage;
        }

        public ScriptDefinition DiffGet()
        {
            var stage = new ScriptDefinition("Файл в базе и в ветке задачи");

            // Arguments arrive positionally and must match the order of the args array in GetData.
            // The token is inserted into the URL only for clone and fetch, while set-url stores
            // the plain address. Under pipefail a missing file makes git show fail, and "|| true"
            // keeps the script running with an empty temp file, so each file is capped at 300000
            // bytes and may be empty. $$ makes the temp names unique per shell process.
            stage.Script =
                "set -euo pipefail\n" +
                "NAME=\"$1\"; REPO=\"$2\"; MODE=\"$3\"; FROM=\"$4\"; TO=\"$5\"; FILE=\"$6\"\n" +
                "AUTH=$(printf %s \"$REPO\" | sed \"s|https://|https://oauth2:${GIT_TOKEN}@|\")\n" +
                "# Тот же кэш-клон, что у диффа релизов; ветки добираются fetch-ом (коммиты снимка\n" +
                "# остаются в кэше и после удаления ветки — prune снимает только ссылки)\n" +
                "CACHE=\"/var/lib/builder/diffcache/$NAME.git\"\n" +
                "if [ ! -d \"$CACHE\" ]; then\n" +
                "    mkdir -p /var/lib/builder/diffcache\n" +
                "    git clone --bare --quiet \"$AUTH\" \"$CACHE\"\n" +
                "fi\n" +
                "git -C \"$CACHE\" remote set-url origin \"$REPO\"\n" +
                "git -C \"$CACHE\" fetch --quiet --prune \"$AUTH\" '+refs/heads/*:refs/heads/*'\n" +
                "if [ \"$MODE\" = \"sha\" ]; then\n" +
                "    # Границы снимка «Готово» — как есть\n" +
                "    MB=\"$FROM\"; HEAD=\"$TO\"\n" +
                "else\n" +
                "    # «До» — точка ответвления задачи от базы: показываем только то, что сделала задача,\n" +
                "    # а не движение базы после неё\n" +
                "    MB=$(git -C \"$CACHE\" merge-base \"$FROM\" \"$TO\")\n" +
                "    HEAD=$(git -C \"$CACHE\" rev-parse \"$TO\")\n" +
                "fi\n" +
                "git -C \"$CACHE\" show \"$MB:$FILE\" 2>/dev/null | head -c 300000 > /tmp/taskbefore.$$ || true\n" +
                "git -C \"$CACHE\" show \"$HEAD:$FILE\" 2>/dev/null | head -c 300000 > /tmp/taskafter.$$ || true\n" +
                "echo \"BASE_COMMIT=$MB\"\n" +
                "echo \"HEAD_COMMIT=$HEAD\"\n" +
                "echo \"BEFORE_B64=$(base64 -w0 /tmp/taskbefore.$$)\"\n" +
                "echo \"AFTER_B64=$(base64 -w0 /tmp/taskafter.$$)\"\n" +
                "rm -f /tmp/taskbefore.$$ /tmp/taskafter.$$";

            // Runs on the builder_main agent with a per-issue working directory and a two-minute
            // timeout; GIT_TOKEN is named in env and read by the script for the authenticated git
            // calls.
            stage.GetData = (CommandData stage) =>
            {
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = "builder_main";
                return new
                {
                    args = new[] { InitObject.Layer, Context.Repo, Context.Mode, Context.FromRef, Context.ToRef, InitObject.Path },
                    env = new[] { "GIT_TOKEN" },
                    workingDir = $"taskdiff_{Context.Issue.Id}",
                    commandName = "DiffGet",
                    timeout = "00:02:00"
                };
            };

            stage.GetNextStage = () =>
            {
                // A failed script run throws here instead of setting Error and returning Failed.
                if (!(bool)Result["Success"])
                    throw new InvalidOperationException("Скрипт билдера завершился ошибкой — смотреть лог (аномалия, Manual)");

                // Both texts are reset first so a missing or empty file yields an empty string;
                // base64 of an empty file prints a bare "BEFORE_B64=" line, which the length
                // checks skip.
                Context.Before = "";
                Context.After = "";
                // Values are taken from the LogTail text line by line; Trim drops trailing
                // whitespace such as a carriage return, and if a key appears more than once the
                // last occurrence is kept.
                foreach (var line in ((string)Result["LogTail"]).Split('\n'))
                {
                    if (line.StartsWith("BASE_COMMIT="))
                        Context.BaseCommit = line.Substring("BASE_COMMIT=".Length).Trim();
                    if (line.StartsWith("HEAD_COMMIT="))
                        Context.HeadCommit = line.Substring("HEAD_COMMIT=".Length).Trim();
                    if (line.StartsWith("BEFORE_B64=") && line.Length > "BEFORE_B64=".Length)
                        Context.Before = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring("BEFORE_B64=".Length).Trim()));
                    if (line.StartsWith("AFTER_B64=") && line.Length > "AFTER_B64=".Length)
                        Context.After = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring("AFTER_B64=".Length).Trim()));
                }
                return Success;
            };

            return stage;
        }

        public CRUDQuerySingle<LayerEntity> LayerGet()
        {
            var stage = new CRUDQuerySingle<LayerEntity>("Получаем слой");

            stage.GetData = (CRUDData stage) =>
            {
                return new CRUDQuerySingleRequest
                {
                    Filter = (FilterNode)QB.Filter("And", QB.Condition("string", "Name", "Equal", InitObject.Layer)),
                    Default = true
                };
            };

            stage.GetNextStage = (CRUDModelResult<LayerEntity> result) =>
            {
                var layer = result.Model;
                // A layer record with an empty or whitespace Repo is treated the same as a missing
                // one.
                if (layer == null || string.IsNullOrWhiteSpace(layer.Repo))
                {
                    Error = SALError.Create("LayerUnknown", $"Слой {InitObject.Layer} не найден или без репозитория");
                    return Failed;
                }

                Context.Repo = layer.Repo;
                // For layers the base ref is the hotfix/dev branch chosen in IssueGet, so both
                // lookup stages hand RefsPrepare a Repo and a BaseRef.
                Context.BaseRef = Context.BaseBranch;
                return RefsPrepare;
            };

            return stage;
        }
    }
}
