/*
 * Runs a dry-run merge check for a chosen set of a project's tasks. Each stage returns the next
 * stage method: Start, TasksGet, ProjectLayersGet, LayersGet, PrepareData, RepositoriesGet (only
 * when tasks name code repositories), CheckRun, then Success. TasksGet and LayersGet can instead
 * set Error and route to Failed. Stages share state through Context, which collects the tasks,
 * layer ids, layers, base branch and repositories, and ends with the result rows. CheckRun sends a
 * bash script to an agent, which merges every task branch into every target repository without
 * pushing, and parses its base64 summary line into rows and an overall Ok flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SAL.Abstractions;
using Newtonsoft.Json.Linq;
using CRUD.Models.Issue;
using CRUD.Models.Layer;
using CRUD.Models.AdapterRepository;
using CRUD.Models.ProjectLayer;
using CRUD.Core.Contract;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions;
using ELTATIX.Script.Helpers;
using ELTATIX.Sources.MODEL;

namespace ELTATIX.Sources.PROCESS
{
        /// <summary>
        /// Typed process bound to its init object, context and result types, registered under the
        /// "Hub.Releases.MergeCheck" name, running on the "platform" layer with verbose journaling.
        /// </summary>
        [Process("Hub.Releases.MergeCheck")]
        public class HubReleasesMergeCheck : BaseTypedProcess<HubReleasesMergeCheckInitObject, HubReleasesMergeCheckContext, HubReleasesMergeCheckProcessResult>, IProcessScript
        {
                public HubReleasesMergeCheck(JToken initObject, JObject session) : base(initObject, session) {}

				public override string Layer => "platform";

				public override JournalMode Journal => JournalMode.Verbose;

                #region Stages

public StartDefinition Start() => new StartDefinition("Start")
        {
                GetNextStage = () => TasksGet
        };
/// <summary>
/// Returns the Error that TasksGet or LayersGet set before routing here.
/// </summary>
public EndDefinition Failed() => new EndDefinition("Failed")
        {
        GetData = (EndData stage) => FailedResult(Error)
        };
/// <summary>
/// Copies the base branch, the overall verdict and the per-task, per-target rows out of Context.
/// </summary>
public EndDefinition Success() => new EndDefinition("Success")
        {
        GetData = (EndData stage) => SuccessResult<HubReleasesMergeCheckProcessResult>(new HubReleasesMergeCheckProcessResult { Base = Context.Base, Ok = Context.Ok, Rows = Context.Rows })
        };
public CRUDQuery<IssueEntity> TasksGet() => new CRUDQuery<IssueEntity>("Получаем задачи")
        {
                GetData = (CRUDData stage) => new CRUDQueryRequest
                {
                        Filter = QB.Filter("And",
                                (QB.Condition("long[]", "Id", "In", InitObject.Tasks))
                        )
                },
                GetNextStage = (CRUDPageResult<IssueEntity> result) =>
                {
                        var found = result.Models;
                        // Requested ids with no matching issue, e.g. Tasks [5, 7, 9] with only 5
                        // and 9 found gives missing [7] and the "ReleaseTasksUnknown" error
                        // listing "7".
                        var missing = InitObject.Tasks.Where(id => found.All(t => t.Id != id)).ToArray();
                        if (missing.Length > 0)
                        {
                                Error = SALError.Create("ReleaseTasksUnknown", "Задачи не найдены: " + String.Join(", ", missing));
                                return Failed;
                        }
                        // The user's set and its order are preserved: the check merges branches in
                        // this order, like a release build.
                        Context.Tasks = InitObject.Tasks.Select(id => found.First(t => t.Id == id)).ToArray();
                        // A task without a branch is not finished yet (conflict check has nothing to check)
                        var notReady = Context.Tasks.Where(t => t.ProjectId != InitObject.ProjectId || String.IsNullOrEmpty(t.Branch)).ToArray();
                        // Rejects tasks that belong to another project as well as tasks with no
                        // branch, and lists them as "#id".
                        if (notReady.Length > 0)
                        {
                                Error = SALError.Create("ReleaseTasksNotReady", "Проверяются задачи проекта с веткой (взятые в работу): " + String.Join(", ", notReady.Select(t => $"#{t.Id}")));
                                return Failed;
                        }
                        // hotfix (from master) and dev tasks are two different releases
                        var hotfixes = Context.Tasks.Count(t => t.Kind == "hotfix");
                        // A mix fails only when some, but not all, tasks are hotfixes: 1 of 3
                        // fails, while 3 of 3 or 0 of 3 pass and later choose master or dev.
                        if (hotfixes > 0 && hotfixes < Context.Tasks.Length)
                        {
                                Error = SALError.Create("ReleaseTasksMixed", "Хотфиксы (от master) и обычные задачи (от dev) в один релиз не собираются");
                                return Failed;
                        }

                        return ProjectLayersGet;
                }
        };
public CRUDQuery<ProjectLayerEntity> ProjectLayersGet() => new CRUDQuery<ProjectLayerEntity>("Получаем связи слоёв")
        {
                GetData = (CRUDData stage) => new CRUDQueryRequest
                {
                        Filter = QB.Filter("And",
                                (QB.Condition("long", "ProjectId", "Equal", InitObject.ProjectId))
                        )
                },
                GetNextStage = (CRUDPageResult<ProjectLayerEntity> result) =>
                {
                        // Only the layer ids are kept; LayersGet resolves them into layers that
                        // have a repository.
                        Context.LayerIds = result.Models.Select(x => x.LayerId).ToArray();
                        return LayersGet;
                }
        };
/// <summary>
/// Keeps only layers whose Repo is neither null nor empty, so each one can be cloned; if none are
/// left, the check fails with "ProjectHasNoLayers".
/// </summary>
public CRUDQuery<LayerEntity> LayersGet() => new CRUDQuery<LayerEntity>("Получаем слои проекта")
        {
                GetData = (CRUDData stage) => new CRUDQueryRequest
                {
                        Filter = QB.Filter("And",
                                (QB.Condition("long[]", "Id", "In", Context.LayerIds)),
                                (QB.Condition("string", "Repo", "IsNotNull", null)),
                                (QB.Condition("string", "Repo", "NotEqual", ""))
                        )
                },
                GetNextStage = (CRUDPageResult<LayerEntity> result) =>
                {
                        Context.Layers = result.Models;
                        if (Context.Layers.Length == 0)
                        {
                                Error = SALError.Create("ProjectHasNoLayers", $"У проекта {InitObject.ProjectId} нет слоёв с репозиторием");
                                return Failed;
                        }

                        return PrepareData;
                }
        };
public TransformDefinition PrepareData() => new TransformDefinition("Подготовка данных")
        {
                GetNextStage = () =>
                {
                        // The mixed case was rejected in TasksGet, so this is either an all-hotfix
                        // release on master or a dev release.
                        Context.Base = Context.Tasks.All(t => t.Kind == "hotfix") ? "master" : "dev";
                        // Union of each task's Repositories JSON array, with a null array read as
                        // empty; Distinct makes a repository shared by two tasks a single merge
                        // target.
                        Context.RepositoryNames = Context.Tasks.SelectMany(t => (t.Repositories ?? new JArray()).ToObject<string[]>()).Distinct().ToArray();
                        // Starts empty so CheckRun can concatenate Repositories even when
                        // RepositoriesGet is skipped.
                        Context.Repositories = new AdapterRepositoryEntity[0];
                        return Context.RepositoryNames.Length > 0 ? RepositoriesGet : CheckRun;
                }
        };
public CRUDQuery<AdapterRepositoryEntity> RepositoriesGet() => new CRUDQuery<AdapterRepositoryEntity>("Репозитории кода")
        {
                GetData = (CRUDData stage) => new CRUDQueryRequest
                {
                        Filter = QB.Filter("And",
                                (QB.Condition("string[]", "Name", "In", Context.RepositoryNames))
                        )
                },
                GetNextStage = (CRUDPageResult<AdapterRepositoryEntity> result) =>
                {
                        // Names with no matching repository record simply drop out of the targets;
                        // no error is raised for them.
                        Context.Repositories = result.Models;
                        return CheckRun;
                }
        };
/// <summary>
/// The script reads the author, then TARGET groups of four values (kind, name, repo, base) and TASK
/// groups of two (id, branch); any other token exits with code 2. For each target it clones the
/// base branch, using GIT_TOKEN inserted into the https URL. If the clone fails, every task gets a
/// "nobase" row. Otherwise each task is tried in argument order against the same working copy, so
/// successful merges pile up on HEAD. A task is "absent" if origin has no such branch, "uptodate"
/// if HEAD already contains it, "gate" if the branch does not contain origin/base, "merged" if the
/// merge succeeds, and otherwise "conflict" with the unmerged file names, after which the merge is
/// aborted so later tasks go on without it.
/// </summary>
public ScriptDefinition CheckRun() => new ScriptDefinition("Сухой прогон слияния")
        {
                Script = "set -euo pipefail\n" +
                        "AUTHOR=\"$1\"; shift\n" +
                        "TMP=$(mktemp -d)\n" +
                        "trap 'rm -rf \"$TMP\"' EXIT\n" +
                        "GIT_ID=\"-c user.name=$AUTHOR -c user.email=$AUTHOR@hub\"\n" +
                        ": > \"$TMP/targets\"; : > \"$TMP/tasks\"; : > \"$TMP/rows\"\n" +
                        "# Аргументы: TARGET {layer|code} {имя} {репозиторий} {основа} … TASK {id} {ветка} …\n" +
                        "while [ $# -gt 0 ]; do\n" +
                        "    case \"$1\" in\n" +
                        "        TARGET) printf '%s\\t%s\\t%s\\t%s\\n' \"$2\" \"$3\" \"$4\" \"$5\" >> \"$TMP/targets\"; shift 5 ;;\n" +
                        "        TASK)   printf '%s\\t%s\\n' \"$2\" \"$3\" >> \"$TMP/tasks\"; shift 3 ;;\n" +
                        "        *)      echo \"неизвестный аргумент $1\"; exit 2 ;;\n" +
                        "    esac\n" +
                        "done\n" +
                        "# Каждая цель: клон основы, задачи вливаются по очереди, как в rel/{ver} при сборке.\n" +
                        "# Ничего не пушится; конфликт — merge --abort, следующие задачи идут без конфликтной\n" +
                        "while IFS=$'\\t' read -r KIND NAME REPO BASE; do\n" +
                        "    AUTH=$(printf %s \"$REPO\" | sed \"s|https://|https://oauth2:${GIT_TOKEN}@|\")\n" +
                        "    D=\"$TMP/$KIND-$NAME\"\n" +
                        "    if ! git clone --quiet --branch \"$BASE\" \"$AUTH\" \"$D\" 2>/dev/null; then\n" +
                        "        echo \"$NAME: основы $BASE нет\"\n" +
                        "        while IFS=$'\\t' read -r ID BRANCH; do\n" +
                        "            printf '%s\\t%s\\t%s\\t%s\\tnobase\\t\\n' \"$ID\" \"$BRANCH\" \"$KIND\" \"$NAME\" >> \"$TMP/rows\"\n" +
                        "        done < \"$TMP/tasks\"\n" +
                        "        continue\n" +
                        "    fi\n" +
                        "    while IFS=$'\\t' read -r ID BRANCH; do\n" +
                        "        FILES=\"\"\n" +
                        "        if ! git -C \"$D\" rev-parse --verify --quiet \"origin/$BRANCH\" >/dev/null; then\n" +
                        "            STATUS=absent\n" +
                        "        elif git -C \"$D\" merge-base --is-ancestor \"origin/$BRANCH\" HEAD; then\n" +
                        "            STATUS=uptodate\n" +
                        "        elif ! git -C \"$D\" merge-base --is-ancestor \"origin/$BASE\" \"origin/$BRANCH\"; then\n" +
                        "            STATUS=gate\n" +
                        "        elif git -C \"$D\" $GIT_ID merge --no-edit -m \"check $BRANCH\" \"origin/$BRANCH\" >/dev/null 2>&1; then\n" +
                        "            STATUS=merged\n" +
                        "        else\n" +
                        "            FILES=$(git -C \"$D\" diff --name-only --diff-filter=U | paste -sd, -)\n" +
                        "            git -C \"$D\" merge --abort || true\n" +
                        "            STATUS=conflict\n" +
                        "        fi\n" +
                        "        echo \"$NAME: #$ID $BRANCH — $STATUS $FILES\"\n" +
                        "        printf '%s\\t%s\\t%s\\t%s\\t%s\\t%s\\n' \"$ID\" \"$BRANCH\" \"$KIND\" \"$NAME\" \"$STATUS\" \"$FILES\" >> \"$TMP/rows\"\n" +
                        "    done < \"$TMP/tasks\"\n" +
                        "done < \"$TMP/targets\"\n" +
                        "# Итог одной строкой: агент отдаёт хвост лога в 15 строк\n" +
                        "echo \"ROWS $(base64 -w0 \"$TMP/rows\")\"\n" +
                        "echo \"RESULT\tok\"",
                GetData = (CommandData stage) =>
                {
                        stage.CommandHandlerType = "Server.Agent";
                        stage.CommandHandlerName = "builder_main";
                        // The session AuthId, or "system", becomes the git user name and the local
                        // part of the email used for the throwaway merge commits.
                        var actor = "hub-" + (Session["AuthId"]?.ToString() ?? "system");
                        // Each layer repo is a merge target too, as are the tasks' code repositories
                        var targets = Context.Layers.SelectMany(l => new[] { "TARGET", "layer", l.Name, l.Repo, Context.Base })
                                .Concat(Context.Repositories.SelectMany(r => new[] { "TARGET", "code", r.Name, r.Repo, r.MainBranch }))
                                .Concat(Context.Tasks.SelectMany(t => new[] { "TASK", $"{t.Id}", t.Branch }));
                        // GIT_TOKEN is requested as a secret because the script reads it from the
                        // environment to build authenticated clone URLs.
                        return new
                        {
                                Args = new[] { actor }.Concat(targets).ToArray(),
                                Secrets = new[] { "GIT_TOKEN" },
                                Workdir = $"mergecheck_{InitObject.ProjectId}",
                                Pipeline = "MergeCheck",
                                Timeout = "00:05:00"  // git sweep: one clone per target, merges per task, then no pushes at all
                        };
                },
                GetNextStage = () =>
                {
                        // The script prints its whole row table as one base64 line after the "ROWS
                        // " prefix, because the agent returns only the log tail; this loop looks
                        // for that line in LogTail.
                        var mark = "ROWS ";
                        var ok = false;
                        Context.Rows = new List<MergeCheckRow>();
                        // A null LogTail becomes an empty string, so no RESULT line is found and
                        // the stage throws below.
                        foreach (var line in ((string)Result["LogTail"] ?? "").Split('\n'))
                        {
                                // "RESULT" is the script's last echo, so seeing it means the run
                                // reached the end.
                                if (line.StartsWith("RESULT")) ok = true;
                                if (!line.StartsWith(mark)) continue;

                                foreach (var row in Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(mark.Length).Trim())).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                                {
                                        // Each decoded row has six tab-separated fields: id,
                                        // branch, kind, target, status, files. A "nobase" row ends
                                        // in a tab, so its files field is empty and becomes an
                                        // empty Files list; a conflict lists its files separated
                                        // by commas.
                                        var c = row.Split('\t');
                                        Context.Rows.Add(new MergeCheckRow { IssueId = long.Parse(c[0]), Branch = c[1], Kind = c[2], Target = c[3], Status = c[4], Files = c[5].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() });
                                }
                        }
                        // Missing RESULT is thrown as an exception rather than routed to Failed,
                        // so the run stops as an anomaly instead of reporting a result.
                        if (!ok) throw new InvalidOperationException("Скрипт сухого прогона не отдал итог — смотреть лог (аномалия, Manual)");
                        // allowed = merged, already contained in base (uptodate) or no
                        // branch (absent); every other result is a marker
                        Context.Ok = Context.Rows.All(r => r.Status == "merged" || r.Status == "uptodate" || r.Status == "absent");
                        return Success;
                }
        };
                #endregion
        }
}
