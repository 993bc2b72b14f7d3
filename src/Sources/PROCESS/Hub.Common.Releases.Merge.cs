/*
 * Merges one branch into another across every repository-backed layer of a project, and optionally
 * across named code repositories, by running a single shell script on a build agent. Stages chain
 * through GetNextStage. Project lookup validates the branches and fills defaults, then the
 * project's layers are loaded and any requested code repositories are resolved. MergeRun then
 * builds the target list and parses the markers the script prints. Every target is merged locally
 * first and is pushed only if no target hit a conflict or a gate. Changed layers then go to a
 * contour-marking subprocess, and its failure still ends in Success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CRUD.Core.Contract;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Layer;
using CRUD.Models.Project;
using CRUD.Models.ProjectLayer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Each stage method returns a definition whose GetNextStage names the next stage method.
    /// Context carries data from stage to stage, and Error carries the failure text into Failed.
    /// </summary>
    [Process("Hub.Common.Releases.Merge")]
    public class HubCommonReleasesMerge : BaseTypedProcess<HubCommonReleasesMergeInitObject, HubCommonReleasesMergeContext, HubCommonReleasesMergeProcessResult>, IProcessScript
    {
        public HubCommonReleasesMerge(JToken initObject, JObject session)
            : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            // Entry stage with no work of its own; it only hands control to ProjectGet.
            return new StartDefinition(
                "Start"
            )
            {
                GetNextStage = () => ProjectGet
            };
        }

        public EndDefinition Failed()
        {
            // Builds the failed result from whatever Error the previous stage set; every failing
            // branch below sets Error before returning Failed.
            return new EndDefinition(
                "Failed"
            )
            {
                GetData = stage => FailedResult(Error)
            };
        }

        public EndDefinition Success()
        {
            // Layers reports Context.Merged, which also holds code repositories and targets that
            // were already up to date, because the script pushes and marks those as MERGED too.
            // Marked and MarkFailed are filled only by ContoursMark.
            return new EndDefinition(
                "Success"
            )
            {
                GetData = stage => SuccessResult(
                    new HubCommonReleasesMergeProcessResult
                    {
                        From = InitObject.From, To = InitObject.To, Tag = InitObject.Tag,
                        Layers = Context.Merged, Marked = Context.Marked, MarkFailed = Context.MarkFailed
                    }
                )
            };
        }
        #region CRUD:Project
        public CRUDGet<ProjectEntity> ProjectGet()
        {
            return new CRUDGet<ProjectEntity>(
                "Получаем проект"
            )
            {
                GetData = stage => new CRUDGetRequest {Id = InitObject.ProjectId},
                GetNextStage = result =>
                {
                    // Stored before validation so later stages can use the project's Name in
                    // messages and in the idempotent key.
                    Context.Project = result.Model;
                    // Base defaults to the target branch. For example, Base "" with To "release/2"
                    // gives Base "release/2", so the gate later checks that From already contains
                    // release/2.
                    Context.Base = string.IsNullOrWhiteSpace(InitObject.Base) ? InitObject.To : InitObject.Base;
                    // The gate is on unless the caller explicitly passes false.
                    Context.Gate = InitObject.Gate ?? true;

                    // Both branch names must be non-blank and different; From "dev" with To "dev"
                    // fails here, before any further query.
                    if (string.IsNullOrWhiteSpace(InitObject.From) || string.IsNullOrWhiteSpace(InitObject.To)
                        || InitObject.From == InitObject.To)
                    {
                        Error = SALError.Create("MergeBranchesInvalid",
                            $"Слияние {InitObject.From} -> {InitObject.To}: нужны две разные ветки");
                        return Failed;
                    }

                    return ProjectLayersGet;
                },
                GetNextErrorStage = () =>
                {
                    // Only a missing project is turned into a named error; for other codes this
                    // returns null and leaves the original Error as it is.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SALError.Create("ProjectNotFound", $"Проекта #{InitObject.ProjectId} нет");
                        return Failed;
                    }

                    return null;
                }
            };
        }
        public CRUDQuery<ProjectLayerEntity> ProjectLayersGet()
        {
            // Only the LayerId of each link record for the project is kept, duplicates included.
            return new CRUDQuery<ProjectLayerEntity>(
                "Получаем связи слоёв"
            )
            {
                GetData = stage => new CRUDQueryRequest
                {
                    Filter = QB.Filter("And", QB.Condition("long", "ProjectId", "Equal", InitObject.ProjectId))
                },
                GetNextStage = result =>
                {
                    Context.LayerIds = result.Models.Select(x => x.LayerId).ToArray();
                    return LayersGet;
                }
            };
        }
        #endregion
        #region CRUD:Layer
        public CRUDQuery<LayerEntity> LayersGet()
        {
            // The filter keeps the linked ids whose Repo is neither null nor empty, so layers
            // without a repository drop out without notice.
            return new CRUDQuery<LayerEntity>(
                "Получаем слои проекта"
            )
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

                    // An empty result covers both a project with no links and links whose layers
                    // all lack a repository.
                    if (Context.Layers.Length == 0)
                    {
                        Error = SALError.Create("ProjectHasNoLayers",
                            $"У проекта {Context.Project.Name} нет слоёв с репозиторием");
                        return Failed;
                    }

                    // Set to empty here so that, when RepositoriesGet is skipped, MergeRun's
                    // SelectMany over repositories adds no targets.
                    Context.Repositories = new AdapterRepositoryEntity[0];

                    // A null or empty CodeRepositories list skips the repository lookup.
                    return InitObject.CodeRepositories is {Length: > 0}
                        ? RepositoriesGet
                        : MergeRun;
                }
            };
        }
        #endregion
        #region CRUD:AdapterRepository
        public CRUDQuery<AdapterRepositoryEntity> RepositoriesGet()
        {
            return new CRUDQuery<AdapterRepositoryEntity>(
                "Репозитории кода"
            )
            {
                GetData = stage => new CRUDQueryRequest
                {
                    Filter = QB.Filter("And",
                        QB.Condition("string[]", "Name", "In", InitObject.CodeRepositories)
                    )
                },
                GetNextStage = result =>
                {
                    Context.Repositories = result.Models;

                    // Each requested name must match a returned Name exactly. For example, a
                    // request for api and web where only api is found fails with web listed, and
                    // nothing is merged.
                    var missing = InitObject.CodeRepositories
                        .Where(name => Context.Repositories.All(r => r.Name != name)).ToArray();

                    if (missing.Length > 0)
                    {
                        Error = SALError.Create("RepositoryNotFound",
                            $"В реестре кода нет репозиториев: {string.Join(", ", missing)}");
                        return Failed;
                    }

                    return MergeRun;
                }
            };
        }

        #endregion

        #region Script
        /// <summary>
        /// Слияние по слоям — один скрипт агента на все слои и репозитории кода подряд с маркерами.
        /// Маркеры копятся и печатаются в конце одной строкой (base64) — агент отдаёт хвост в 15 строк.
        /// Все цели сливаются локально; пуш — только когда всё чисто (конфликт или гейт в одном слое
        /// не пушит ни одного).
        /// </summary>
        public ScriptDefinition MergeRun()
        {
            // The script reads GATE and AUTHOR, then takes the remaining arguments seven at a time
            // (name, repo, from, to, base, tag, create) and ignores a trailing group shorter than
            // seven. For each target it skips a missing From, and skips a missing To unless create
            // is 1. It then clones into a temp directory and records UPTODATE, GATE or CONFLICT,
            // or merges locally. Only when no GATE or CONFLICT occurred does it push every name in
            // PUSH, force-update the tag if one is given, and add a MERGED marker. Skipped targets
            // leave no marker.
            return new ScriptDefinition(
                "Слияние по слоям"
            )
            {
                Script = """
                         set -euo pipefail
                         GATE="$1"; AUTHOR="$2"; shift 2
                         TMP=$(mktemp -d)
                         trap 'rm -rf "$TMP"' EXIT
                         GIT_ID="-c user.name=$AUTHOR -c user.email=$AUTHOR@hub"
                         PUSH=""; BAD=0
                         : > "$TMP/markers"
                         # Сначала все слои сливаются локально, пушится только когда чисто везде:
                         # конфликт или гейт в одном слое — ничего не меняется ни в одном.
                         # Маркеры копятся и печатаются в конце одной строкой (base64): агент отдаёт хвост в 15 строк;
                         # конфликт — штатный исход (exit 0), процесс читает маркеры
                         : > "$TMP/targets"
                         # Цели: слои и репозитории кода — семёрки «имя репозиторий откуда куда основа тег создать»
                         while [ $# -ge 7 ]; do
                             NAME="$1"; REPO="$2"; FROM="$3"; TO="$4"; BASE="$5"; TAG="$6"; CREATE="$7"; shift 7
                             AUTH=$(printf %s "$REPO" | sed "s|https://|https://oauth2:${GIT_TOKEN}@|")
                             if ! git ls-remote --heads "$AUTH" "$FROM" | grep -q .; then
                                 echo "$NAME: ветки $FROM нет — пропуск"
                                 continue
                             fi
                             if ! git ls-remote --heads "$AUTH" "$TO" | grep -q .; then
                                 if [ "$CREATE" != "1" ]; then
                                     echo "$NAME: ветки $TO нет — пропуск"
                                     continue
                                 fi
                                 # Ветка релиза в коде рождается от основы (main) при первом вливании
                                 git clone --quiet --branch "$BASE" "$AUTH" "$TMP/$NAME"
                                 git -C "$TMP/$NAME" checkout --quiet -b "$TO"
                                 echo "$NAME: ветка $TO создана от $BASE"
                             else
                                 git clone --quiet --branch "$TO" "$AUTH" "$TMP/$NAME"
                             fi
                             printf '%s\t%s\t%s\n' "$NAME" "$TO" "$TAG" >> "$TMP/targets"
                             D="$TMP/$NAME"
                             if git -C "$D" merge-base --is-ancestor "origin/$FROM" HEAD; then
                                 echo "$NAME: $TO уже содержит $FROM"
                                 printf 'UPTODATE\t%s\n' "$NAME" >> "$TMP/markers"
                                 PUSH="$PUSH $NAME"
                                 continue
                             fi
                             if [ "$GATE" = "1" ] && ! git -C "$D" merge-base --is-ancestor "origin/$BASE" "origin/$FROM"; then
                                 echo "$NAME: ветка $FROM не содержит $BASE — сначала подлив $BASE -> $FROM"
                                 printf 'GATE\t%s\n' "$NAME" >> "$TMP/markers"
                                 BAD=1
                                 continue
                             fi
                             if ! git -C "$D" $GIT_ID merge --no-edit -m "Merge $FROM -> $TO" "origin/$FROM" >/dev/null 2>&1; then
                                 FILES=$(git -C "$D" diff --name-only --diff-filter=U | paste -sd, -)
                                 git -C "$D" merge --abort || true
                                 # Три версии конфликта — по sha (ветки могут уйти): голова To, голова From, их общая база
                                 OURS=$(git -C "$D" rev-parse HEAD)
                                 THEIRS=$(git -C "$D" rev-parse "origin/$FROM")
                                 MBASE=$(git -C "$D" merge-base HEAD "origin/$FROM")
                                 echo "$NAME: конфликт $FROM -> $TO: $FILES"
                                 printf 'CONFLICT\t%s\t%s\t%s\t%s\t%s\n' "$NAME" "$FILES" "$OURS" "$THEIRS" "$MBASE" >> "$TMP/markers"
                                 BAD=1
                                 continue
                             fi
                             echo "$NAME: $FROM -> $TO слито ($(git -C "$D" rev-parse --short HEAD))"
                             PUSH="$PUSH $NAME"
                         done
                         if [ "$BAD" = "1" ]; then
                             echo "MARKERS $(base64 -w0 "$TMP/markers")"
                             echo "RESULT	conflict"
                             exit 0
                         fi
                         for NAME in $PUSH; do
                             D="$TMP/$NAME"
                             TO=$(awk -F'\t' -v n="$NAME" '$1 == n { print $2 }' "$TMP/targets")
                             TAG=$(awk -F'\t' -v n="$NAME" '$1 == n { print $3 }' "$TMP/targets")
                             git -C "$D" push --quiet origin "HEAD:refs/heads/$TO"
                             if [ -n "$TAG" ]; then
                                 git -C "$D" $GIT_ID tag -f -a "$TAG" -m "$TAG" HEAD
                                 git -C "$D" push --quiet -f origin "refs/tags/$TAG"
                             fi
                             printf 'MERGED\t%s\t%s\n' "$NAME" "$(git -C "$D" rev-parse HEAD)" >> "$TMP/markers"
                         done
                         echo "MARKERS $(base64 -w0 "$TMP/markers")"
                         echo "RESULT	ok"
                         """
                ,
                GetData = stage =>
                {
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = "builder_main";
                    // The author becomes the git user.name, and with "@hub" appended the email,
                    // for merge commits and tags. For example, AuthId 42 gives "hub-42" and
                    // "hub-42@hub"; without an AuthId the author is "hub-system".
                    var author = "hub-" + (Session["AuthId"]?.ToString() ?? "system");

                    // Layer targets always use the process's From and To, the resolved Base, and
                    // Tag, with create "0", so a layer whose To branch is missing is skipped
                    // rather than created.
                    var layerTargets = Context.Layers.SelectMany(l => new[]
                    {
                        l.Name, l.Repo, InitObject.From, InitObject.To, Context.Base, InitObject.Tag ?? "", "0"
                    });
                    // Each branch of a code target can be overridden, and the literal "main" is
                    // replaced by the repository's MainBranch. For example, CodeFrom null with
                    // From "main" and MainBranch "master" gives from "master". A null CodeBase
                    // also maps to MainBranch, and create is "1" only when CodeCreate is true.
                    var codeTargets = Context.Repositories.SelectMany(r => new[]
                    {
                        r.Name, r.Repo,
                        (InitObject.CodeFrom ?? InitObject.From) == "main" ? r.MainBranch : InitObject.CodeFrom ?? InitObject.From,
                        (InitObject.CodeTo ?? InitObject.To) == "main" ? r.MainBranch : InitObject.CodeTo ?? InitObject.To,
                        InitObject.CodeBase == null || InitObject.CodeBase == "main" ? r.MainBranch : InitObject.CodeBase,
                        InitObject.CodeTag ?? "", InitObject.CodeCreate == true ? "1" : "0"
                    });

                    // Arguments begin with the gate flag and the author, matching "$1" and "$2" in
                    // the script, followed by the seven-value groups, layers first. GIT_TOKEN is
                    // passed as a secret and the script puts it into each https URL. For project
                    // "shop" and To "release/1.2" the key is "merge_shop_release_1.2"; From is not
                    // part of it.
                    return new
                    {
                        Arguments = new[] {Context.Gate ? "1" : "0", author}
                            .Concat(layerTargets).Concat(codeTargets).ToArray(),
                        Secrets = new[] {"GIT_TOKEN"},
                        IdempotentKey = "merge_" + Context.Project.Name + "_" + InitObject.To.Replace('/', '_'),
                        CommandName = "MergeRun",
                        Timeout = "00:05:00"
                    };
                },
                GetNextStage = () =>
                {
                    // All results are rebuilt from the log tail each time this stage continues.
                    Context.Merged = new JArray();
                    Context.Conflicts = new JArray();
                    Context.ConflictTargets = new JArray();
                    var gateFailed = new List<string>();
                    var upToDate = new List<string>();
                    var done = false;
                    var resultConflict = false;

                    // Plain log lines are kept as they are. A MARKERS line has its base64 payload
                    // decoded and split into lines, which keeps every marker inside the agent's
                    // short tail. Echo lines carry no tab-separated marker word, so they fall
                    // through every check below.
                    foreach (var line in ((string) Result["LogTail"] ?? "").Split('\n')
                                 .SelectMany(l => l.StartsWith("MARKERS ") ? Encoding.UTF8.GetString(Convert.FromBase64String(l.Substring("MARKERS ".Length).Trim())).Split('\n') : new[] {l}))
                    {
                        // TrimEnd('\r') handles CRLF line endings, and the length checks below
                        // skip marker lines that are too short.
                        var parts = line.TrimEnd('\r').Split('\t');

                        // CONFLICT carries the target name, a comma-separated file list and three
                        // shas: the head of To, the head of From and their merge base. A line
                        // naming core with a.cs,b.cs adds two Conflicts entries and one
                        // ConflictTargets entry. Kind is "layer" only when the name exactly equals
                        // a loaded layer name; otherwise it is "code".
                        if (parts[0] == "CONFLICT" && parts.Length >= 6)
                        {
                            var targetName = parts[1];
                            var files = parts[2].Trim().Split(',', StringSplitOptions.RemoveEmptyEntries);
                            foreach (var file in files)
                                Context.Conflicts.Add(JObject.FromObject(new
                                {
                                    Layer = targetName,
                                    Path = file,
                                }));

                            /*Три версии конфликта — по sha: голова To, голова From и их общая база*/
                            Context.ConflictTargets.Add(JObject.FromObject(new
                            {
                                Kind = Context.Layers.Any(l => l.Name == targetName) ? "layer" : "code",
                                Name = targetName, Ours = parts[3].Trim(), Theirs = parts[4].Trim(), Base = parts[5].Trim(),
                                Files = files,
                            }));
                        }
                        if (parts[0] == "GATE" && parts.Length >= 2)
                            gateFailed.Add(parts[1]);
                        // The script writes MERGED only after pushing, so a conflict or gate run
                        // produces none.
                        if (parts[0] == "MERGED" && parts.Length >= 3)
                            Context.Merged.Add(JObject.FromObject(new {Layer = parts[1], Commit = parts[2].Trim()}));
                        if (parts[0] == "UPTODATE" && parts.Length >= 2)
                            upToDate.Add(parts[1].Trim());
                        // RESULT shows the script reached its end. A "conflict" value fails the
                        // run below even if no CONFLICT line was parsed.
                        if (parts[0] == "RESULT")
                        {
                            done = true;
                            resultConflict = parts.Length >= 2 && parts[1].Trim() == "conflict";
                        }
                    }

                    Context.GateFailed = gateFailed.ToArray();
                    Context.UpToDate = upToDate.ToArray();

                    // Gate failures are checked first, so a run with both a gate miss and a
                    // conflict reports only MergeGate, and ConflictTargets is not attached.
                    if (Context.GateFailed.Length > 0)
                    {
                        Error = SALError.Create("MergeGate",
                            $"Ветка {InitObject.From} не содержит {Context.Base} в слоях: {string.Join(", ", Context.GateFailed)} — сначала подлив {Context.Base} -> {InitObject.From}");
                        return Failed;
                    }
                    if (Context.Conflicts.Count > 0 || resultConflict)
                    {
                        // Groups files per target for the message. For example, core with a.cs and
                        // b.cs plus web with c.cs gives "core: a.cs, b.cs; web: c.cs".
                        // ConflictTargets, with the shas, is attached to the error as data.
                        var conflicts = Context.Conflicts.OfType<JObject>()
                            .GroupBy(c => (string) c["Layer"])
                            .Select(g => g.Key + ": " + string.Join(", ", g.Select(c => (string) c["Path"])));
                        Error = SALError.Create("MergeConflict",
                            $"Слияние {InitObject.From} -> {InitObject.To} не выполнено, конфликты ({string.Join("; ", conflicts)}) — разрешите в ветке {InitObject.From} обычным git и повторите; ничего не запушено",
                            new {ConflictTargets = Context.ConflictTargets});
                        return Failed;
                    }
                    // Without a RESULT line the log never showed the script's final output, so the
                    // stage throws instead of routing to Failed.
                    if (!done)
                        throw new InvalidOperationException("Скрипт слияния не отдал итог — смотреть лог (аномалия, Manual)");

                    return MarkPrepare;
                }
            };
        }
        #endregion
        #region LocalAction:MarkPrepare
        /// <summary>
        /// Какие слои реально изменились: репо кода слоя тоже могут быть в цели, но без слоя в этом проекте
        /// </summary>
        public TransformDefinition MarkPrepare()
        {
            return new TransformDefinition("Какие слои изменились")
            {
                GetNextStage = () =>
                {
                    // Merged also holds code repositories and up-to-date targets. Only names of
                    // this project's layers (case-insensitive) that were not up to date count as
                    // changed. For example, Merged core, web and api, with web up to date and api
                    // a code repository, gives just core.
                    HashSet<string> layerNames = Context.Layers.Select(l => l.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    Context.ChangedLayers = Context.Merged.OfType<JObject>().Select(m => (string)m["Layer"])
                        .Where(name => layerNames.Contains(name) && !Context.UpToDate.Contains(name)).ToArray();

                    // With no changed layer, marking is skipped and the process goes straight to
                    // Success.
                    return Context.ChangedLayers.Length > 0
                        ? ContoursMark
                        : Success;
                }
            };

        }
        #endregion
        #region LibAction:ContoursMark
        /// <summary>
        /// Прогон обёрнут в подпроцесс: сбой отметки не откатывает уже слитое и запушенное.
        /// Ошибка отметки уходит в MarkFailed, процесс завершается успехом
        /// </summary>
        public SubDefinition<HubCommonContoursMarkInitObject, HubCommonContoursMarkProcessResult> ContoursMark()
        {
            // The subprocess receives Kind "sync", the target branch and the changed layers. Event
            // records the merge details and only those Merged entries, with their commit shas,
            // that belong to changed layers.
            return new SubDefinition<HubCommonContoursMarkInitObject, HubCommonContoursMarkProcessResult>(
                "Отмечаем контуры на ветке"
            )
            {
                GetData = stage => new HubCommonContoursMarkInitObject
                {
                    Kind = "sync", Branch = InitObject.To, Layers = Context.ChangedLayers,
                    Event = JObject.FromObject(new
                    {
                        Operation = "merge", From = InitObject.From, To = InitObject.To,
                        Tag = InitObject.Tag, Author = Session["AuthId"]?.ToString(),
                        Date = DateTime.UtcNow.ToString("o"),
                        Layers = Context.Merged.OfType<JObject>()
                            .Where(m => Context.ChangedLayers.Contains((string) m["Layer"])).ToArray(),
                    }),
                },
                GetNextStage = result =>
                {
                    // Marked and the subprocess's own Failed list come back from a normal run and
                    // are reported by Success.
                    Context.Marked = result.Marked;
                    Context.MarkFailed = result.Failed;
                    return Success;
                },
                GetNextErrorStage = () =>
                {
                    // On a subprocess error its message is appended to MarkFailed, and Error is
                    // cleared before Success so that Success builds a normal result. Branches
                    // already merged and pushed stay as they are.
                    Context.MarkFailed.Add($"отметка контуров: {Error?.Message}");
                    Error = null;
                    return Success;
                }
            };
        }
        #endregion
    }
}
