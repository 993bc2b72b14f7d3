/*
 * Applies an operator's decision on a release that is paused at a merge conflict, as a chain of
 * stages from Start to Success or Failed. ReleaseGet checks the release status and the decision;
 * "abort" goes straight to publishing the resolved event, while "continue" first checks that the
 * submitted files exactly match the recorded conflict files. It then loads layer and repository
 * records to map each target name to a repository URL and flattens everything into an argument
 * list for a shell script run on a build agent. The script's marker lines decide between Failed
 * and publishing the event. Context carries the release, targets, lookups, script arguments and
 * pushed target names between stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CRUD.Core.Contract;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Layer;
using CRUD.Models.Release;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using ELTATIX.Sources.MODEL;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Оператор разобрал конфликт релиза: continue — слияние в ветках целей с его файлами
    /// и пуш, только когда решено везде; abort — только пометка. Невалидный запрос
    /// завершается Failed'ом без изменений.
    /// </summary>
    [Process("Hub.Releases.Conflicts.Resolve")]
    public class HubReleasesConflictsResolve : BaseTypedProcess<HubReleasesConflictsResolveInitObject, HubReleasesConflictsResolveContext, HubReleasesConflictsResolveProcessResult>, IProcessScript
    {
        public HubReleasesConflictsResolve(JToken initObject, JObject session)
            : base(initObject, session) { }

        public override string Layer => "platform";

        /// <summary>
        /// Entry point; the first real work is loading the release.
        /// </summary>
        public StartDefinition Start() =>
            new StartDefinition("Start")
            {
                GetNextStage = () => ReleaseGet
            };

        /// <summary>
        /// Ends with whatever Error the stage that routed here set.
        /// </summary>
        public EndDefinition Failed() =>
            new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error)
            };

        /// <summary>
        /// Pushed is the empty array from ReleaseGet on the abort path and holds the names from
        /// PUSHED markers after a successful continue.
        /// </summary>
        public EndDefinition Success() =>
            new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubReleasesConflictsResolveProcessResult
                {
                    ReleaseId = InitObject.ReleaseId,
                    Decision = InitObject.Decision,
                    Pushed = Context.Pushed
                })
            };

        /// <summary>
        /// Loads the release by id and validates the request. Every invalid case sets Error and
        /// routes to Failed before anything is changed.
        /// </summary>
        public CRUDGet<ReleaseEntity> ReleaseGet() =>
            new CRUDGet<ReleaseEntity>("Получаем релиз")
            {
                GetData = stage => new CRUDGetRequest
                {
                    Id = InitObject.ReleaseId
                },
                GetNextStage = result =>
                {
                    Context.Release = result.Model;
                    // Initialised here so that the abort path, which skips the script, still
                    // reports an empty list rather than null.
                    Context.Pushed = new string[0];

                    // Only a release whose status is exactly "conflict" can be resolved. The
                    // status check runs before the decision check, so a bad decision on a release
                    // that is not in conflict reports the status error.
                    if (Context.Release.Status != "conflict")
                    {
                        Error = SALError.Create(
                            "ReleaseNotInConflict",
                            $"Релиз #{InitObject.ReleaseId} ({Context.Release.Status}) не на паузе конфликта");

                        return Failed;
                    }

                    // The comparison is exact and case-sensitive, so "Continue" or "ABORT" fail
                    // here.
                    if (InitObject.Decision != "continue" && InitObject.Decision != "abort")
                    {
                        Error = SALError.Create(
                            "DecisionInvalid",
                            $"Решение «{InitObject.Decision}» — ожидается continue или abort");

                        return Failed;
                    }

                    // Abort writes nothing to git; it only publishes the decision.
                    if (InitObject.Decision == "abort")
                    {
                        return Resolved;
                    }

                    return PrepareData;
                },
                GetNextErrorStage = () =>
                {
                    // A missing release is renamed to ReleaseNotFound. Any other error code
                    // returns no stage here and is not routed to Failed by this handler.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SALError.Create("ReleaseNotFound", $"Релиза #{InitObject.ReleaseId} нет");
                        return Failed;
                    }

                    return null;
                }
            };

        /// <summary>
        /// Reached both on abort and after a successful continue. The event is keyed by the release
        /// id, and By comes from the session's AuthId cast to a nullable long.
        /// </summary>
        public EventDefinition<Events.HubReleasesConflictResolvedEvent> Resolved() =>
            new EventDefinition<Events.HubReleasesConflictResolvedEvent>("Решение — сборке релиза")
            {
                GetKey = () => InitObject.ReleaseId.ToString(),
                GetData = stage => new Events.HubReleasesConflictResolvedEvent
                {
                    ReleaseId = InitObject.ReleaseId,
                    Decision = InitObject.Decision,
                    By = (long?)Session["AuthId"]
                },
                GetNextStage = () => Success
            };

        /// <summary>
        /// Файлы запроса (входной контракт — требуемые действия) обязаны быть ровно файлами
        /// конфликта: обратная сторона сверки «не записать чужих». Дефолт («файл не дали —
        /// ours») отвергнут — побочное решение оператора делается только явно.
        /// </summary>
        public TransformDefinition PrepareData() =>
            new TransformDefinition("Подготовка данных")
            {
                GetNextStage = () =>
                {
                    // Entries in Conflict.Targets that are not JSON objects are dropped by OfType.
                    Context.Targets = ((JArray)Context.Release.Conflict["Targets"]).OfType<JObject>().ToArray();

                    // Each conflicted file becomes "TargetName/path". Both lists are sorted so
                    // that SequenceEqual compares them regardless of order. For example, conflict
                    // files a.cs and b.cs in target app versus a submitted app/a.cs gives a
                    // mismatch.
                    var conflicted = Context.Targets
                        .SelectMany(t => t["Files"].ToObject<string[]>().Select(path => (string)$"{t["Name"]}/{path}"))
                        .OrderBy(x => x).ToArray();

                    // A null Files list is treated as empty, which only passes when the conflict
                    // lists no files.
                    var given = (InitObject.Files ?? new ReleaseConflictFile[0])
                        .Select(f => f.Target + "/" + f.Path).OrderBy(x => x).ToArray();

                    if (!conflicted.SequenceEqual(given))
                    {
                        // Continuing the example, missing is app/b.cs and extra is empty, which
                        // the message prints as "—".
                        var missing = conflicted.Except(given).ToArray();
                        var extra = given.Except(conflicted).ToArray();

                        Error = SALError.Create(
                            "ConflictFilesMismatch",
                            $"Не решены: {(missing.Length > 0 ? string.Join(", ", missing) : "—")}; " +
                            $"не из конфликта: {(extra.Length > 0 ? string.Join(", ", extra) : "—")}");

                        return Failed;
                    }

                    return LayersGet;
                }
            };

        public CRUDQuery<LayerEntity> LayersGet() =>
            new CRUDQuery<LayerEntity>("Получаем слои целей")
            {
                GetData = stage =>
                {
                    // Only targets of Kind "layer" are looked up here. Their names go into an In
                    // filter on LayerEntity.Name.
                    var names = Context.Targets
                        .Where(t => (string)t["Kind"] == "layer").Select(t => (string)t["Name"]).ToArray();

                    return new CRUDQueryRequest
                    {
                        Filter = (FilterNode)QB.Filter(
                            "And",
                            QB.Condition("string[]", nameof(LayerEntity.Name), "In", names))
                    };
                },
                GetNextStage = result =>
                {
                    // The layers are kept so the next stage can find each layer target's Repo by
                    // name.
                    Context.Layers = result.Models;
                    return RepositoriesGet;
                }
            };

        public CRUDQuery<AdapterRepositoryEntity> RepositoriesGet() =>
            new CRUDQuery<AdapterRepositoryEntity>("Получаем репозитории целей")
            {
                GetData = stage =>
                {
                    // Targets of Kind "code" are matched against adapter repository names.
                    var names = Context.Targets
                        .Where(t => (string)t["Kind"] == "code").Select(t => (string)t["Name"]).ToArray();

                    return new CRUDQueryRequest
                    {
                        Filter = (FilterNode)QB.Filter(
                            "And",
                            QB.Condition("string[]", nameof(AdapterRepositoryEntity.Name), "In", names))
                    };
                },
                GetNextStage = result =>
                {
                    Context.Repositories = result.Models;

                    // Two header arguments come first: an author tag "hub-<AuthId>", which the
                    // script uses as the git user name and email prefix, and the conflict's
                    // Branch, which appears in the merge commit message.
                    var args = new List<string> { $"hub-{Session["AuthId"]}", (string)Context.Release.Conflict["Branch"] };

                    foreach (var target in Context.Targets)
                    {
                        var name = (string)target["Name"];

                        // Any Kind other than "layer" is resolved through the repositories. First
                        // throws if the lookup returned no record with that name.
                        var repo = (string)target["Kind"] == "layer"
                            ? Context.Layers.First(l => l.Name == name).Repo
                            : Context.Repositories.First(r => r.Name == name).Repo;

                        // The files for this target, in request order; the script applies them in
                        // this order.
                        var targetFiles = InitObject.Files.Where(f => f.Target == name).ToArray();

                        // Six fields per target: name, repo URL, the release branch (the same for
                        // every target), the expected HEAD commit Ours, the commit Theirs to
                        // merge, and the file count. The script reads exactly this layout in
                        // groups of six.
                        args.AddRange(new[]
                        {
                            name, repo,
                            (string)Context.Release.Conflict["ReleaseBranch"],
                            (string)target["Ours"],
                            (string)target["Theirs"],
                            targetFiles.Length.ToString()
                        });

                        foreach (var sourceFile in targetFiles)
                        {
                            // Three fields per file. A deleted file sends "1" and a "-"
                            // placeholder. Otherwise content is UTF-8 then base64 so newlines and
                            // spaces survive as a single argument, and null content becomes an
                            // empty file. For example, a target with 2 files adds 6 + 6 = 12
                            // strings.
                            args.AddRange(new[]
                            {
                                sourceFile.Path,
                                sourceFile.Deleted ? "1" : "0",
                                sourceFile.Deleted
                                    ? "-"
                                    : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sourceFile.Content ?? ""))
                            });
                        }
                    }

                    // Stored in the context because ResolveRun's GetData reads it in a later
                    // stage.
                    Context.ScriptArgs = args.ToArray();
                    return ResolveRun;
                }
            };

        /// <summary>
        /// Каждая цель сливается во временном клоне с файлами решения оператора;
        /// пуш — только когда решено во всех целях, итог отдаётся маркерами в хвосте лога.
        /// </summary>
        public ScriptDefinition ResolveRun() =>
            new ScriptDefinition("Коммит слияния с решением")
            {
                Script =
                    "set -euo pipefail\n" +
                    "AUTHOR=\"$1\"; TASK_BRANCH=\"$2\"; shift 2\n" +
                    "TMP=$(mktemp -d)\n" +
                    "trap 'rm -rf \"$TMP\"' EXIT\n" +
                    "GIT_ID=\"-c user.name=$AUTHOR -c user.email=$AUTHOR@hub\"\n" +
                    ": > \"$TMP/markers\"\n" +
                    ": > \"$TMP/targets\"\n" +
                    "BAD=0; PUSH=\"\"\n" +
                    "# Все цели сливаются локально, пушится только когда решено везде — иначе ничего не меняется.\n" +
                    "# Маркеры печатаются в конце одной строкой (base64): агент отдаёт хвост в 15 строк\n" +
                    "while [ $# -ge 6 ]; do\n" +
                    "    NAME=\"$1\"; REPO=\"$2\"; TO=\"$3\"; OURS=\"$4\"; THEIRS=\"$5\"; COUNT=\"$6\"; shift 6\n" +
                    "    AUTH=$(printf %s \"$REPO\" | sed \"s|https://|https://oauth2:${GIT_TOKEN}@|\")\n" +
                    "    D=\"$TMP/$NAME\"\n" +
                    "    git clone --quiet --branch \"$TO\" \"$AUTH\" \"$D\"\n" +
                    "    printf '%s\\t%s\\n' \"$NAME\" \"$TO\" >> \"$TMP/targets\"\n" +
                    "    if [ \"$(git -C \"$D\" rev-parse HEAD)\" != \"$OURS\" ]; then\n" +
                    "        echo \"$NAME: $TO ушла вперёд после записи конфликта\"\n" +
                    "        printf 'OUTDATED\\t%s\\n' \"$NAME\" >> \"$TMP/markers\"\n" +
                    "        BAD=1\n" +
                    "        shift $((COUNT * 3))\n" +
                    "        continue\n" +
                    "    fi\n" +
                    "    git -C \"$D\" cat-file -e \"$THEIRS^{commit}\"\n" +
                    "    # Конфликт ожидаем: результат слияния дальше задают решённые файлы\n" +
                    "    git -C \"$D\" $GIT_ID merge --no-commit --no-ff \"$THEIRS\" >/dev/null 2>&1 || true\n" +
                    "    I=0\n" +
                    "    while [ \"$I\" -lt \"$COUNT\" ]; do\n" +
                    "        FILE=\"$1\"; DELETED=\"$2\"; CONTENT=\"$3\"; shift 3; I=$((I + 1))\n" +
                    "        if [ \"$DELETED\" = \"1\" ]; then\n" +
                    "            git -C \"$D\" rm --quiet -f --ignore-unmatch -- \"$FILE\"\n" +
                    "        else\n" +
                    "            mkdir -p \"$(dirname \"$D/$FILE\")\"\n" +
                    "            printf %s \"$CONTENT\" | base64 -d > \"$D/$FILE\"\n" +
                    "            git -C \"$D\" add -- \"$FILE\"\n" +
                    "        fi\n" +
                    "    done\n" +
                    "    LEFT=$(git -C \"$D\" diff --name-only --diff-filter=U | paste -sd, -)\n" +
                    "    MARKED=\"\"\n" +
                    "    for FILE in $(git -C \"$D\" diff --cached --name-only); do\n" +
                    "        if [ -f \"$D/$FILE\" ] && grep -qE '^(<<<<<<<|>>>>>>>)( |$)' \"$D/$FILE\"; then\n" +
                    "            MARKED=\"$MARKED,$FILE\"\n" +
                    "        fi\n" +
                    "    done\n" +
                    "    if [ -n \"$LEFT\" ] || [ -n \"$MARKED\" ]; then\n" +
                    "        echo \"$NAME: не решено: ${LEFT}${MARKED}\"\n" +
                    "        printf 'UNRESOLVED\\t%s\\t%s\\n' \"$NAME\" \"${LEFT}${MARKED}\" >> \"$TMP/markers\"\n" +
                    "        BAD=1\n" +
                    "        continue\n" +
                    "    fi\n" +
                    "    git -C \"$D\" $GIT_ID commit --quiet --no-edit -m \"Merge $TASK_BRANCH -> $TO (конфликт решён в Hub, $AUTHOR)\"\n" +
                    "    echo \"$NAME: решение $(git -C \"$D\" rev-parse --short HEAD)\"\n" +
                    "    PUSH=\"$PUSH $NAME\"\n" +
                    "done\n" +
                    "if [ \"$BAD\" = \"1\" ]; then\n" +
                    "    echo \"MARKERS $(base64 -w0 \"$TMP/markers\")\"\n" +
                    "    echo \"RESULT\tbad\"\n" +
                    "    exit 0\n" +
                    "fi\n" +
                    "for NAME in $PUSH; do\n" +
                    "    TO=$(awk -F'\\t' -v n=\"$NAME\" '$1 == n { print $2 }' \"$TMP/targets\")\n" +
                    "    git -C \"$TMP/$NAME\" push --quiet origin \"HEAD:refs/heads/$TO\"\n" +
                    "    printf 'PUSHED\\t%s\\t%s\\n' \"$NAME\" \"$(git -C \"$TMP/$NAME\" rev-parse HEAD)\" >> \"$TMP/markers\"\n" +
                    "done\n" +
                    "echo \"MARKERS $(base64 -w0 \"$TMP/markers\")\"\n" +
                    "echo \"RESULT\tok\"",
                GetData = stage =>
                {
                    // The script is executed by the agent command handler named builder_main
                    // rather than in this process.
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = "builder_main";

                    // Env names the token variable the script splices into the https clone URL.
                    // EntityId and RetryKey tie the run to this release and stage, with a
                    // five-minute timeout. For each target, the script clones the release branch.
                    // It marks OUTDATED and skips that target's file triples if HEAD is not Ours.
                    // Otherwise it merges Theirs without committing, writes or removes the given
                    // files, and marks UNRESOLVED if unmerged paths or staged files with
                    // conflict-marker lines remain. If nothing is marked it commits, and pushes
                    // only when no target was marked.
                    return new
                    {
                        Args = (string[])Context.ScriptArgs,
                        Env = new[] { "GIT_TOKEN" },
                        EntityId = (string)$"conflict_{InitObject.ReleaseId}",
                        RetryKey = (string)nameof(ResolveRun),
                        Timeout = "00:05:00"
                    };
                },
                GetNextStage = () =>
                {
                    // A false Success flag is thrown as an anomaly for manual handling rather than
                    // routed to Failed. Outcomes the script recognises come back as markers with
                    // exit code 0.
                    if (!(bool)Result["Success"])
                    {
                        throw new InvalidOperationException("Скрипт билдера завершился ошибкой — смотреть лог (аномалия, Manual)");
                    }

                    var outdated = new List<string>();
                    var unresolved = new List<string>();
                    var pushed = new List<string>();
                    var ok = false;

                    // The marker file arrives as one base64 "MARKERS" line so it fits in the
                    // returned log tail. It is decoded back into its own lines, while other log
                    // lines pass through unchanged so the RESULT line is still seen.
                    foreach (var line in ((string)Result["LogTail"]).Split('\n')
                        .SelectMany(l => l.StartsWith("MARKERS ") ? Encoding.UTF8.GetString(Convert.FromBase64String(l.Substring("MARKERS ".Length).Trim())).Split('\n') : new[] { l }))
                    {
                        // Lines are tab-separated as the script printed them; stray carriage
                        // returns are removed first.
                        var parts = line.TrimEnd('\r').Split('\t');

                        if (parts[0] == "OUTDATED" && parts.Length >= 2) outdated.Add(parts[1].Trim());
                        // The script joins unmerged paths and marker-bearing files with a leading
                        // comma on the second list. Trim(',') cleans the edges, so an empty first
                        // list with ",a.cs" becomes "a.cs".
                        if (parts[0] == "UNRESOLVED" && parts.Length >= 3) unresolved.Add(parts[1] + ": " + parts[2].Trim().Trim(','));
                        if (parts[0] == "PUSHED" && parts.Length >= 3) pushed.Add(parts[1].Trim());
                        // Either "RESULT ok" or "RESULT bad" sets ok. The script only sets its bad
                        // flag while writing an OUTDATED or UNRESOLVED marker, so bad runs are
                        // caught by the checks below first.
                        if (parts[0] == "RESULT") ok = true;
                    }

                    // Outdated targets are reported before unresolved ones. In both cases the
                    // script exited before its push loop, hence "nothing pushed".
                    if (outdated.Count > 0)
                    {
                        Error = SALError.Create(
                            "ConflictOutdated",
                            $"Ветка {Context.Release.Conflict["ReleaseBranch"]} ушла вперёд после записи конфликта: {string.Join(", ", outdated)}; ничего не запушено");

                        return Failed;
                    }

                    if (unresolved.Count > 0)
                    {
                        Error = SALError.Create(
                            "ConflictNotResolved",
                            $"Не решено ({string.Join("; ", unresolved)}); ничего не запушено");

                        return Failed;
                    }

                    // With no RESULT line the outcome cannot be told from the log, so this is
                    // thrown as an anomaly.
                    if (!ok)
                    {
                        throw new InvalidOperationException("Скрипт решения конфликта не отдал итог — смотреть лог (аномалия, Manual)");
                    }

                    // Names come from PUSHED markers, which the script writes only after each push
                    // succeeds.
                    Context.Pushed = pushed.ToArray();
                    return Resolved;
                }
            };

        /// <summary>
        /// The IProcessScript members are implemented explicitly and delegate to the base class
        /// methods of the same names.
        /// </summary>
        JObject IProcessScript.GetContext() => GetContext();

        JObject IProcessScript.GetSession() => GetSession();

        void IProcessScript.Clear() => Clear();

        void IProcessScript.SetResult(StageResult result) => SetResult(result);

        void IProcessScript.SetContext(JObject context) => SetContext(context);

        void IProcessScript.SetSession(JObject session) => SetSession(session);
    }
}
