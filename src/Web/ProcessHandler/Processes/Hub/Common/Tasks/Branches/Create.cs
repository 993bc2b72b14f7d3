/*
 * Creates an issue's branch in a set of git repositories, basing each branch on the branch of an
 * unfinished depends_on issue where there is one. Stages chain through GetNextStage: the issue is
 * loaded first, then its depends_on links and, if any exist, the linked issues, then the requested
 * code repositories and the repositories attached to the issue's project. PrepareData checks all
 * of this against the shared Context and either fails with an error code or builds the script
 * arguments. BranchCreate then runs a shell script on a build agent that pushes each branch, and
 * Success reports the created labels and the ids of the issues the branch is stacked on.
 */
using CRUD.Models.Issue;
using CRUD.Models.IssueLink;
using CRUD.Models.AdapterRepository;
using CRUD.Models.ProjectRepository;
using CRUD.Models.Layer;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using System.Linq;
using Newtonsoft.Json.Linq;
using System;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// \u0421\u043e\u0437\u0434\u0430\u043d\u0438\u0435 \u0432\u0435\u0442\u043a\u0438 \u0437\u0430\u0434\u0430\u0447\u0438 \u043f\u043e\u0432\u0435\u0440\u0445 \u0435\u0451 depends_on (\u0435\u0441\u043b\u0438 \u0435\u0441\u0442\u044c \u0438\u043b\u0438 \u0437\u0430\u0434\u0430\u043d \u0440\u0435\u043f\u043e\u0437\u0438\u0442\u043e\u0440\u0438\u0439): \u0432 \u043e\u0441\u043d\u043e\u0432 \u043f\u043e Layers, \u0432 \u043e\u0441\u043d\u043e\u0432 \u043f\u043e Repositories \u2014 \u0432\u0435\u0442\u043a\u0430 depends_on \u0438\u043b\u0438 \u0434\u0435\u0444\u043e\u043b\u0442\u043d\u0430\u044f \u043e\u0441\u043d\u043e\u0432\u0430 \u0440\u0435\u043f\u043e\u0437\u0438\u0442\u043e\u0440\u0438\u044f. \u041f\u043e\u0432\u0442\u043e\u0440 \u0431\u0435\u0437\u043e\u043f\u0430\u0441\u0435\u043d: \u0441\u0443\u0449\u0435\u0441\u0442\u0432\u0443\u044e\u0449\u0443\u044e \u0432\u0435\u0442\u043a\u0443 \u043d\u0435 \u0442\u0440\u043e\u0433\u0430\u0435\u043c.<br/>
    /// \u0422\u043e\u043a\u0435\u043d git \u2014 c\u0435\u0433\u043e\u0434\u043d\u044f\u0448\u043d\u0438\u0435 \u043a\u0440\u0435\u0434\u044b \u043d\u0430 \u0430\u0433\u0435\u043d\u0442\u0435 (secrets/git-token).
    /// </summary>
    [ELTATIX.Common.Definitions.Process.Process("Hub.Common.Tasks.Branches.Create")]
    public class HubCommonTasksBranchesCreate : BaseTypedProcess<HubCommonTasksBranchesCreateInitObject, HubCommonTasksBranchesCreateContext, HubCommonTasksBranchesCreateProcessResult>, IProcessScript
    {
        public HubCommonTasksBranchesCreate(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start");

            // The issue is loaded first because later stages read Context.Issue for its id,
            // project, kind and branch.
            stage.GetNextStage = () => IssueGet;

            return stage;
        }

        public EndDefinition Failed()
        {
            var stage = new EndDefinition("Failed");

            // Error is assigned in PrepareData just before it routes here, so this stage only
            // wraps it.
            stage.GetData = (stage) => FailedResult(Error);

            return stage;
        }

        public EndDefinition Success()
        {
            var stage = new EndDefinition("Success");

            // Created and StackOn are set in PrepareData, the only stage that leads to
            // BranchCreate and from there to this stage.
            stage.GetData = (stage) => SuccessResult<HubCommonTasksBranchesCreateProcessResult>(new HubCommonTasksBranchesCreateProcessResult
            {
                Created = Context.Created,
                StackOn = Context.StackOn
            });

            return stage;
        }

        public CRUDGet<IssueEntity> IssueGet()
        {
            var stage = new CRUDGet<IssueEntity>("Получаем задачу");

            stage.GetData = (stage) => new CRUD.Core.Contract.CRUDGetRequest
            {
                Id = InitObject.IssueId
            };

            stage.GetNextStage = (result) =>
            {
                Context.Issue = result.Model;

                return DependsOnLinksGet;
            };

            return stage;
        }

        public CRUDQuery<IssueLinkEntity> DependsOnLinksGet()
        {
            var stage = new CRUDQuery<IssueLinkEntity>("Получаем зависимости задачи");

            stage.GetData = (stage) => new CRUD.Core.Contract.CRUDQueryRequest
            {
                Filter = QB.Filter("And", QB.Condition("long", nameof(IssueLinkEntity.FromId), "Equal", InitObject.IssueId),
                                          QB.Condition("string", nameof(IssueLinkEntity.Kind), "Equal", "depends_on"))
            };

            stage.GetNextStage = (result) =>
            {
                Context.DependsOnLinks = result.Models;
                // Reset to empty so PrepareData can filter it when there are no links and
                // DependsOnGet is skipped; otherwise DependsOnGet overwrites it.
                Context.DependsOn = new IssueEntity[] { };

                if (Context.DependsOnLinks.Length == 0)
                {
                    return RepositoriesGet;
                }

                return DependsOnGet;
            };

            return stage;
        }

        public CRUDQuery<AdapterRepositoryEntity> RepositoriesGet()
        {
            var stage = new CRUDQuery<AdapterRepositoryEntity>("Получаем репозитории кода");

            stage.GetData = (stage) => new CRUD.Core.Contract.CRUDQueryRequest
            {
                Filter = QB.Filter("And", QB.Condition("string[]", nameof(AdapterRepositoryEntity.Name), "In", InitObject.Repositories ?? new string[] { }))
            };

            stage.GetNextStage = (result) =>
            {
                Context.Repositories = result.Models;

                return ProjectRepositoriesGet;
            };

            return stage;
        }

        public CRUDQuery<ProjectRepositoryEntity> ProjectRepositoriesGet()
        {
            var stage = new CRUDQuery<ProjectRepositoryEntity>("Получаем репозитории проекта");

            stage.GetData = (stage) => new CRUD.Core.Contract.CRUDQueryRequest
            {
                Filter = QB.Filter("And", QB.Condition("long", nameof(ProjectRepositoryEntity.ProjectId), "Equal", Context.Issue.ProjectId))
            };

            stage.GetNextStage = (result) =>
            {
                // Only repository ids are kept; PrepareData compares them with the Id of each
                // registry repository.
                Context.ProjectRepositoryIds = result.Models.Select(x => x.RepositoryId).ToArray();

                return PrepareData;
            };

            return stage;
        }

        public TransformDefinition PrepareData()
        {
            var stage = new TransformDefinition("Основа веток");

            stage.GetNextStage = () =>
            {
                // Any requested name missing from the registry result fails the run with
                // RepositoryNotFound before any other check.
                var unknown = (InitObject.Repositories ?? new string[] { }).Where(name => !Context.Repositories.Any(r => r.Name == name)).ToArray();

                if (unknown.Length > 0)
                {
                    Error = SAL.Abstractions.SALError.Create("RepositoryNotFound", $"В реестре кода нет репозиториев: {string.Join(", ", unknown)}");
                    return Failed;
                }

                // Dependencies that are open or rejected block branching. A status in neither this
                // list nor the in-work list below neither blocks nor supplies a base.
                var activeDeps = Context.DependsOn.Where(x => x.Status == "open" || x.Status == "rejected").ToArray();

                if (activeDeps.Length > 0)
                {
                    var code = "DependencyNotStarted";
                    Error = SAL.Abstractions.SALError.Create(code, $"#{Context.Issue.Id} зависит от задач, работа по которым не идёт: {string.Join(", ", activeDeps.Select(x => $"#{x.Id} ({x.Status})"))} — начните их или снимите связь");
                    return Failed;
                }

                // Requested repositories must be attached to the issue's own project, otherwise
                // the run fails with RepositoryNotInProject.
                var notInProject = Context.Repositories.Where(r => !Context.ProjectRepositoryIds.Contains(r.Id)).Select(r => r.Name).ToArray();

                if (notInProject.Length > 0)
                {
                    Error = SAL.Abstractions.SALError.Create("RepositoryNotInProject", $"Репозитории не подключены к проекту задачи: {string.Join(", ", notInProject)} — правка чужого кода идёт задачей его проекта, связанной с этой (depends_on)");
                    return Failed;
                }

                var inWork = new[] { "in_progress", "code_review", "done", "in_release" };

                // Dependencies in these statuses have a branch to build on; these are the only
                // candidates for a base.
                var stack = Context.DependsOn.Where(x => inWork.Contains(x.Status)).ToArray();

                // Layer branches stack only on dependencies from the same project.
                var local = stack.Where(x => x.ProjectId == Context.Issue.ProjectId).ToArray();
                // Maps each repository name to the in-work dependencies whose Repositories JSON
                // lists that name; a null list counts as none. ToDictionary throws if two
                // repositories share a Name.
                var byRepo = Context.Repositories.ToDictionary(r => r.Name,
                                                               r => stack.Where(x => (x.Repositories?.ToObject<string[]>() ?? new string[] { }).Contains(r.Name)).ToArray());

                var clashes = new System.Collections.Generic.List<string>();

                // Layers can stack on only one branch. If two same-project dependencies are on
                // branches a and b, that is a clash, but only when layers were requested.
                if (InitObject.Layers?.Length > 0 && local.Select(x => x.Branch).Distinct().Count() > 1)
                {
                    clashes.Add("слои: " + string.Join(", ", local.Select(x => $"#{x.Id} {x.Branch}")));
                }

                // The same rule applies per repository: the dependencies touching it must all
                // share one branch.
                foreach (var (name, deps) in byRepo.Where(pair => pair.Value.Select(x => x.Branch).Distinct().Count() > 1))
                {
                    clashes.Add($"код {name}: " + string.Join(", ", deps.Select(x => $"#{x.Id} {x.Branch}")));
                }

                if (clashes.Count > 0)
                {
                    var code = "DependsOnSeveral";
                    Error = SAL.Abstractions.SALError.Create(code, $"#{Context.Issue.Id} зависит от незавершённых задач в разных ветках ({string.Join("; ", clashes)}) — ветка встаёт поверх одной: дождитесь «Готово» у остальных или снимите лишние связи");
                    return Failed;
                }

                // With no parent, a hotfix issue takes its layer branches from master and any
                // other kind from dev.
                var layerBase = Context.Issue.Kind == "hotfix" ? "master" : "dev";

                // After the clash check every local dependency has the same branch, so taking the
                // first picks that branch.
                var parent = InitObject.Layers?.Length > 0 ? local.FirstOrDefault() : null;

                var targets = new System.Collections.Generic.List<string[]>();

                foreach (var layer in InitObject.Layers ?? new LayerEntity[] { })
                {
                    // Each target is a triple of label, repository URL and base branch, which is
                    // the order the script reads its arguments in.
                    targets.Add(new[] { "слой " + layer.Name, layer.Repo, parent?.Branch ?? layerBase });
                }

                foreach (var repo in Context.Repositories)
                {
                    // A repository takes the branch of its dependency, or its MainBranch when no
                    // dependency touches it.
                    targets.Add(new[] { "код " + repo.Name, repo.Repo, byRepo[repo.Name].FirstOrDefault()?.Branch ?? repo.MainBranch });
                }

                // For example, a parent with id 5 and repositories stacked on 5 and 7 gives [5,
                // 7]. A null parent or a repository with no dependency drops out.
                Context.StackOn = new[] { parent }.Concat(byRepo.Values.Select(deps => deps.FirstOrDefault())).Where(x => x != null).Select(x => x.Id).Distinct().ToArray();
                // The issue's branch comes first, then the flattened triples. For example [Branch,
                // layer label, layerRepo, dev, code label, codeRepo, main].
                Context.ScriptArgs = new[] { Context.Issue.Branch }.Concat(targets.SelectMany(target => target)).ToArray();
                // Each entry pairs a target's label with its base branch and is returned by
                // Success.
                Context.Created = targets.Select(target => target[0] + ": от " + target[2]).ToArray();

                return BranchCreate;
            };

            return stage;
        }

        public ScriptDefinition BranchCreate()
        {
            // Under set -euo pipefail the script stops at the first failing command, so earlier
            // triples may already be pushed. Running it again is harmless because the ls-remote
            // check skips branches that already exist. Each new branch is a depth-1 clone of its
            // base pushed back under the issue's branch name.
            var stage = new ScriptDefinition("Ветка задачи в слоях и коде");

            // офлайн: клон и push — в builder_main, git и git-token уже на нём
            stage.Script = @"set -euo pipefail
BRANCH=""$1""; shift 1
TMP=$(mktemp -d)
trap 'rm -rf ""$TMP""' EXIT
# Тройки: подпись, репозиторий, основа. Повтор безопасен — существующую ветку не трогаем
N=0
while [ $# -ge 3 ]; do
    LABEL=""$1""; REPO=""$2""; BASE=""$3""; shift 3
    N=$((N+1))
    AUTH=$(printf %s ""$REPO"" | sed ""s|https://|https://oauth2:${GIT_TOKEN}@|"")
    if git ls-remote --heads ""$AUTH"" ""$BRANCH"" | grep -q .; then
        echo ""$LABEL: ветка $BRANCH уже есть""
        continue
    fi
    git clone --quiet --depth 1 --branch ""$BASE"" ""$AUTH"" ""$TMP/$N""
    git -C ""$TMP/$N"" push --quiet origin ""HEAD:refs/heads/$BRANCH""
    echo ""$LABEL: ветка $BRANCH от $BASE ($(git -C ""$TMP/$N"" rev-parse --short HEAD))""
done";

            stage.GetData = (stage) =>
            {
                // Routes the script to the agent named builder_main.
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = "builder_main";

                // GIT_TOKEN is listed as a secret, and the script inserts it into each https URL
                // as oauth2 credentials. The instance name is per issue, and the run is limited to
                // five minutes.
                return new
                {
                    ScriptArgs = Context.ScriptArgs,
                    SecretNames = new[] { "GIT_TOKEN" },
                    ProcessInstanceName = $"task_{Context.Issue.Id}_branches",
                    ScriptName = "BranchCreate",
                    Timeout = "00:05:00"
                };
            };

            stage.GetNextStage = () =>
            {
                // build_script_failed — не зелёный результат: весь процесс обязан стать Manual
                if (!(bool)Result["Success"])
                {
                    throw new InvalidOperationException("Скрипт билдера завершился ошибкой — смотреть лог (аномалия, Manual)");
                }

                return Success;
            };

            return stage;
        }

        public CRUDQuery<IssueEntity> DependsOnGet()
        {
            var stage = new CRUDQuery<IssueEntity>("Получаем задачи-зависимости");

            stage.GetData = (stage) => new CRUD.Core.Contract.CRUDQueryRequest
            {
                Filter = QB.Filter("And", QB.Condition("long[]", "Id", "In", Context.DependsOnLinks.Select(x => x.ToId).ToArray()))
            };

            stage.GetNextStage = (result) =>
            {
                Context.DependsOn = result.Models;

                // Joins the same path that is taken when there are no links.
                return RepositoriesGet;
            };

            return stage;
        }
    }
}
