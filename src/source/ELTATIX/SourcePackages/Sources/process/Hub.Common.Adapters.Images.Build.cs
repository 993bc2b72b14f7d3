/*
 * Builds and publishes one adapter image as a chain of stages. It looks up the image by name,
 * optionally loads an issue, and loads the image's repositories. It then turns them into
 * positional script arguments, records a build row with status "building", and runs a bash script
 * on a builder agent. Each stage's GetNextStage returns the next stage method, and stages share
 * state only through Context, InitObject and Error. PrepareData must run before ImageBuild because
 * it sets ScriptArgs, Job and Kind, and BuildDone and BuildFailed patch the row whose Id BuildAdd
 * stored in Context.Build.
 */
using CRUD.Core.Contract;
using CRUD.Models.AdapterImage;
using CRUD.Models.AdapterImageBuild;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Issue;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using System;
using System.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Common.Adapters.Images.Build")]
    public class HubCommonAdaptersImagesBuild : BaseTypedProcess<HubCommonAdaptersImagesBuildInitObject, HubCommonAdaptersImagesBuildContext, HubCommonAdaptersImagesBuildProcessResult>, IProcessScript
    {
        public HubCommonAdaptersImagesBuild(JToken initObject, JObject session) : base(initObject, session)
        {
           
        }

        public override string Layer => "platform";

        #region STAGES

        /// <summary>
        /// Начало.
        /// </summary>
        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start");

            // The entry stage does no work of its own and always continues to the image lookup.
            stage.GetNextStage = () => ImageGet;

            return stage;
        }

        /// <summary>
        /// Завершение с ошибкой.
        /// </summary>
        public EndDefinition Failed()
        {
            var stage = new EndDefinition("Failed");

            stage.GetData = stage =>
            {
                // Every path that reaches this stage sets Error just before it (ImageGet,
                // IssueGet, PrepareData and BuildFailed), so the result always carries a concrete
                // error code and message.
                return FailedResult(Error);
            };

            return stage;
        }

        /// <summary>
        /// Завершение с успешным результатом.
        /// </summary>
        public EndDefinition Success()
        {
            var stage = new EndDefinition("Success");

            stage.GetData = stage =>
            {
                // Context.Build here is the row returned by BuildDone's update, so it carries
                // status "built" and the resolved version rather than the initial "building" row.
                return SuccessResult(new HubCommonAdaptersImagesBuildProcessResult
                {
                    Build = Context.Build,
                });
            };

            return stage;
        }

        /// <summary>
        /// Получение образа из реестра кода.
        /// </summary>
        public CRUDQuerySingle<AdapterImageEntity> ImageGet()
        {
            var stage = new CRUDQuerySingle<AdapterImageEntity>("Получаем образ");

            stage.GetData = stage =>
            {
                // The image is matched on an exact Name equal to InitObject.Image; a missing image
                // is handled in GetNextStage through a null Model.
                return new CRUDQuerySingleRequest
                {
                    Filter = QB.Filter("And", QB.Condition("string", "Name", "Equal", InitObject.Image)),
                    Default = true,
                };
            };

            stage.GetNextStage = result =>
            {
                Context.Image = result.Model;

                // A missing image stops the process before any repository query or build row is
                // created.
                if (Context.Image == null)
                {
                    Error = SALError.Create("ImageNotFound", $"Образа {InitObject.Image} нет в реестре кода");

                    return Failed;
                }

                // Without an IssueId the issue stage is skipped and Context.Issue stays null,
                // which later makes PrepareData choose branches from InitObject.Branch instead of
                // the issue.
                if (InitObject.IssueId != null)
                {
                    return IssueGet;
                }

                return RepositoriesGet;
            };

            return stage;
        }

        /// <summary>
        /// Задача, чьи ветки попадают в образ.
        /// </summary>
        public CRUDGet<IssueEntity> IssueGet()
        {
            var stage = new CRUDGet<IssueEntity>("Получаем задачу");

            stage.GetData = stage => new CRUDGetRequest
            {
                Id = InitObject.IssueId,
            };

            stage.GetNextStage = result =>
            {
                Context.Issue = result.Model;

                return RepositoriesGet;
            };

            // Only EntityNotFound is turned into a TaskNotFound failure; for any other error code
            // this returns null, so this stage picks no next stage itself.
            stage.GetNextErrorStage = () =>
            {
                if (Error.Code == "EntityNotFound")
                {
                    Error = SALError.Create("TaskNotFound", $"Задачи #{InitObject.IssueId} нет");

                    return Failed;
                }

                return null;
            };

            return stage;
        }

        /// <summary>
        /// Список репозиториев образа.
        /// </summary>
        public CRUDQuery<AdapterRepositoryEntity> RepositoriesGet()
        {
            var stage = new CRUDQuery<AdapterRepositoryEntity>("Репозитории образа");

            stage.GetData = stage =>
            {
                // Image.Repositories is a JSON array of repository names; the In condition returns
                // only names that exist, so unknown names are silently absent from the build.
                return new CRUDQueryRequest
                {
                    Filter = QB.Filter("And", QB.Condition("string[]", "Name", "In", Context.Image.Repositories.ToObject<string[]>())),
                };
            };

            stage.GetNextStage = result =>
            {
                Context.Repositories = result.Models;

                return PrepareData;
            };

            return stage;
        }

        /// <summary>
        /// Ветки репозиториев для сборки: ветка задачи или основная ветка реестра.
        /// </summary>
        public TransformDefinition PrepareData()
        {
            var stage = new TransformDefinition("Ветки и способ сборки");

            stage.GetNextStage = () =>
            {
                // У собранной до запуска задачи не было бы своих веток — собирается из основных
                if (Context.Issue != null && Context.Issue.Status == "open")
                {
                    // Only the status "open" is rejected; any other issue status, or no issue at
                    // all, continues to the build.
                    Error = SALError.Create("TaskNotStarted", $"#{Context.Issue.Id} ещё не в работе — веток задачи нет");

                    return Failed;
                }

                // The image Kind wins first: "nuget" stays "nuget", otherwise a Project ending in
                // ".csproj" means "dotnet" and anything else means "npm"; for example Project
                // "Api/Api.csproj" with Kind "service" gives "dotnet".
                Context.Kind = Context.Image.Kind == "nuget" ? "nuget"
                    : Context.Image.Project.EndsWith(".csproj") ? "dotnet" : "npm";

                // The job name, for example "image_hub_" followed by 14 UTC digits, names the
                // builder's working folder, the log stored in LogName and the job passed to the
                // agent.
                Context.Job = $"image_{Context.Image.Name}_{DateTime.UtcNow:yyyyMMddHHmmss}";

                // With no issue, or an issue without a Repositories array, this is empty, so the
                // Contains check below never selects the issue branch.
                var taskRepositories = Context.Issue?.Repositories?.ToObject<string[]>() ?? [];

                // The layout must match the script: six fixed values read as $1 to $6, then five
                // values per repository read in a loop of shift 5; two repositories give 6 + 10 =
                // 16 arguments. "-" means "pick the next free version" and "1.0" is the default
                // version line. Path falls back to the repository name as the clone folder. With
                // an issue, only repositories listed on it get the issue branch; without one,
                // InitObject.Branch applies to all of them, or each main branch if it is blank.
                // The main branch is passed again as the script's fallback when the chosen branch
                // does not exist.
                Context.ScriptArgs = [Context.Job, Context.Image.Name, Context.Kind, Context.Image.Project,
                        string.IsNullOrWhiteSpace(InitObject.Version) ? "-" : InitObject.Version,
                        string.IsNullOrWhiteSpace(Context.Image.VersionLine) ? "1.0" : Context.Image.VersionLine,
                    .. Context.Repositories.SelectMany(repository => new[]
                    {
                        repository.Name,
                        string.IsNullOrWhiteSpace(repository.Path)
                            ? repository.Name : repository.Path,
                        repository.Repo,

                        Context.Issue != null
                            ? taskRepositories.Contains(repository.Name)
                                ? Context.Issue.Branch
                                : repository.MainBranch
                            : string.IsNullOrWhiteSpace(InitObject.Branch)
                                ? repository.MainBranch
                                : InitObject.Branch,

                        repository.MainBranch,
                    })];

                return BuildAdd;
            };

            return stage;
        }

        /// <summary>
        /// Запись сборки в реестр.
        /// </summary>
        public CRUDAdd<AdapterImageBuildEntity> BuildAdd()
        {
            var stage = new CRUDAdd<AdapterImageBuildEntity>("Запись сборки");

            stage.GetData = stage =>
            {
                // Version is the requested one and may be null until BuildDone stores the resolved
                // value. ProcessId is cast straight from the session. AuthId becomes null when the
                // session value is missing or not a number.
                return new AdapterImageBuildEntity
                {
                    Image = Context.Image.Name,
                    Version = InitObject.Version,
                    IssueId = InitObject.IssueId,
                    Branch = Context.Issue?.Branch ?? InitObject.Branch,
                    Status = "building",
                    LogName = Context.Job,
                    ProcessId = (long)Session["ProcessId"],
                    AuthId = long.TryParse(Session["AuthId"]?.ToString(), out var authId) ? authId : null,
                };
            };

            stage.GetNextStage = result =>
            {
                // The stored Build.Id is what BuildDone and BuildFailed patch, so this must run
                // before the script stage.
                Context.Build = result.Model;

                return ImageBuild;
            };

            return stage;
        }

        /// <summary>
        /// Сборка на строителе.
        /// </summary>
        public ScriptDefinition ImageBuild()
        {
            var stage = new ScriptDefinition("Собираем и публикуем образ");

            // The script resolves the version, clones each repository, builds and pushes, and
            // prints REF= and VERSION= lines for GetNextStage to parse. A requested version
            // already present among the tags prints VERSION_TAKEN and exits with code 3. Otherwise
            // the next version is taken from tags with exactly one more component than LINE,
            // sorted with sort -V: for LINE "1.0" and tags 1.0.3, 1.0.10 and 2.1, it picks 1.0.10
            // and builds 1.0.11, and with no matching tag it builds 1.0.0. A branch missing on the
            // remote falls back to the main branch. The nuget kind packs and pushes its packages,
            // then exits before docker build; the other kinds publish inside a throwaway
            // container, then build and push an image tagged with the version.
            stage.Script = """
                set -euo pipefail
                JOB="$1"; IMAGE="$2"; KIND="$3"; PROJECT="$4"; VERSION="$5"; LINE="$6"; shift 6
                REGISTRY="registry.galrarel.example"
                ROOT="/var/lib/builder/jobs/$JOB"
                trap 'rm -rf "$ROOT"' EXIT
                mkdir -p "$ROOT/src"

                # Версия: следующая свободная в линии образа ({LINE}.N+1) — в реестре живут теги прошлых
                # поколений (2.x, 5.x), с ними не сравниваем; явная — только если свободна
                if [ "$KIND" = "nuget" ]; then
                    # Пакеты SDK одной версией; занятость — по первому пакету списка
                    FIRST_ID=$(basename "$(printf %s "$PROJECT" | cut -d";" -f1)" .csproj | tr '[:upper:]' '[:lower:]')
                    TAGS=$(curl -fsS "https://nuget.galrarel.example/v3/package/$FIRST_ID/index.json" 2>/dev/null | grep -oE '"[0-9]+(\.[0-9]+)+"' | tr -d '"' || true)
                else
                    TAGS=$(curl -fsS -u "$REGISTRY_USER:$REGISTRY_PASSWORD" "https://$REGISTRY/v2/$IMAGE/tags/list" 2>/dev/null \
                        | grep -o '"tags":\[[^]]*\]' | grep -oE '[0-9]+(\.[0-9]+)+' || true)
                fi
                if [ "$VERSION" = "-" ]; then
                    LAST=$(printf '%s\n' $TAGS | awk -F. -v line="$LINE" 'index($0, line ".") == 1 && NF == split(line, parts, ".") + 1' | sort -V | tail -1)
                    if [ -z "$LAST" ]; then VERSION="$LINE.0"; else VERSION=$(printf '%s' "$LAST" | awk -F. -v OFS=. '{$NF=$NF+1; print}'); fi
                elif printf '%s\n' $TAGS | grep -qx "$VERSION"; then
                    echo "VERSION_TAKEN=$VERSION"
                    exit 3
                fi
                echo "VERSION=$VERSION"

                # Репозитории в своих папках — как рабочая копия (hub ждёт ../packages/galrarel-ui)
                while [ $# -ge 5 ]; do
                    NAME="$1"; DIR="$2"; REPO="$3"; REF="$4"; MAIN="$5"; shift 5
                    AUTH=$(printf %s "$REPO" | sed "s|https://|https://oauth2:${GIT_TOKEN}@|")
                    if ! git ls-remote --heads "$AUTH" "$REF" | grep -q .; then
                        echo "$NAME: ветки $REF нет — беру $MAIN"
                        REF="$MAIN"
                    fi
                    git clone --quiet --depth 1 --branch "$REF" "$AUTH" "$ROOT/src/$DIR"
                    echo "REF=$NAME|$REF|$(git -C "$ROOT/src/$DIR" rev-parse HEAD)" | tee -a "$ROOT/refs.txt"
                done

                if [ "$KIND" = "nuget" ]; then
                    # SDK: dotnet pack каждого проекта одной версией, push с --skip-duplicate (как publish-services -Sdk)
                    docker run --rm \
                        -v salbuilder_jobs:/var/lib/builder \
                        -v salbuilder_nuget_cache:/nuget \
                        -e NUGET_PACKAGES=/nuget -e NUGET_PUSH -e ROOT="$ROOT" -e PROJECTS="$PROJECT" -e VERSION="$VERSION" \
                        mcr.microsoft.com/dotnet/sdk:8.0 \
                        sh -c 'set -e
                            for P in $(printf %s "$PROJECTS" | tr ";" " "); do
                                dotnet pack "$ROOT/src/$P" -c Release --nologo -v q -p:Version=$VERSION -p:PackageVersion=$VERSION -o "$ROOT/nupkg"
                            done
                            dotnet nuget push "$ROOT/nupkg/*.nupkg" -s https://nuget.galrarel.example/v3/index.json -k "$NUGET_PUSH" --skip-duplicate'
                    cat "$ROOT/refs.txt"
                    echo "VERSION=$VERSION"
                    echo "BUILT=$IMAGE:$VERSION"
                    exit 0
                fi

                PROJECT_DIR=$(dirname "$PROJECT")
                if [ "$KIND" = "dotnet" ]; then
                    # Одноразовый SDK-контейнер, как бандл релиза: тома — работы и кеш NuGet
                    docker run --rm \
                        -v salbuilder_jobs:/var/lib/builder \
                        -v salbuilder_nuget_cache:/nuget \
                        -e NUGET_PACKAGES=/nuget \
                        mcr.microsoft.com/dotnet/sdk:8.0 \
                        dotnet publish "$ROOT/src/$PROJECT" -c Release --nologo -v q -o "$ROOT/src/$PROJECT_DIR/publish" \
                            --source https://api.nuget.org/v3/index.json --source https://nuget.galrarel.example/v3/index.json
                    # Источники — nuget.org и свой NuGet (чтение открыто): прежние пакеты SAL3.* (observer,
                    # Directory.Build.props) есть только там; на рабочей машине их даёт глобальный NuGet.Config
                else
                    docker run --rm \
                        -v salbuilder_jobs:/var/lib/builder \
                        -e NPM_TOKEN -e HUB_VERSION="$VERSION" -e ROOT="$ROOT" -e PROJECT_DIR="$PROJECT_DIR" \
                        node:20 \
                        sh -c 'set -e
                            npm config set //npm.galrarel.example/:_authToken "$NPM_TOKEN"
                            # Пакеты, подключённые папкой (hub → ../packages/galrarel-ui), компилируются из
                            # исходников вместе с проектом — им нужны свои node_modules, как в рабочей копии
                            for LOCK in $(find "$ROOT/src" -name package-lock.json -not -path "*/node_modules/*"); do
                                DIR=$(dirname "$LOCK")
                                [ "$DIR" = "$ROOT/src/$PROJECT_DIR" ] && continue
                                (cd "$DIR" && npm ci --no-audit --no-fund)
                            done
                            cd "$ROOT/src/$PROJECT_DIR" && npm ci --no-audit --no-fund && npm run build'
                fi

                docker build -q -t "$REGISTRY/$IMAGE:$VERSION" "$ROOT/src/$PROJECT_DIR" >/dev/null
                printf '%s' "$REGISTRY_PASSWORD" | docker login "$REGISTRY" -u "$REGISTRY_USER" --password-stdin >/dev/null
                docker push -q "$REGISTRY/$IMAGE:$VERSION" >/dev/null
                # Метки повторяются в конце: хвост лога после сборки может не захватить начало
                cat "$ROOT/refs.txt"
                echo "VERSION=$VERSION"
                echo "BUILT=$IMAGE:$VERSION"
                """;

            // The handler type and name are set on the stage while its request is built. Each
            // kind's variable list names exactly the secrets its script branch reads: npm adds
            // NPM_TOKEN, nuget needs only GIT_TOKEN and NUGET_PUSH, and dotnet omits both tokens.
            stage.GetData = stage =>
            {
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = "builder_main";

                return new
                {
                    args = Context.ScriptArgs,
                    environmentVariables = Context.Kind == "npm"
                        ? new[] { "GIT_TOKEN", "REGISTRY_USER", "REGISTRY_PASSWORD", "NPM_TOKEN" }
                        : Context.Kind == "nuget"
                            ? new[] { "GIT_TOKEN", "NUGET_PUSH" }
                            : new[] { "GIT_TOKEN", "REGISTRY_USER", "REGISTRY_PASSWORD" },
                    jobName = Context.Job,
                    taskName = "ImageBuild",
                    timeOut = "00:25:00"
                };
            };

            stage.GetNextStage = () =>
            {
                // Версия и метки веток — в хвосте лога, начало обрезается
                var lines = ((string)Result["LogTail"] ?? "").Split('\n')
                    .Select(line => line.Trim()).ToArray();

                Context.Refs = new JArray();

                // Distinct is needed because each REF line is printed twice, once by tee during
                // cloning and again by cat of refs.txt at the end.
                foreach (var line in lines.Where(line => line.StartsWith("REF=")).Distinct())
                {
                    // Each line has the form name|branch|commit, so the three parts map to
                    // Repository, Branch and Commit in that order.
                    var parts = line["REF=".Length..].Split('|');

                    Context.Refs.Add(JObject.FromObject(new
                    {
                        Repository = parts[0],
                        Branch = parts[1],
                        Commit = parts[2],
                    }));
                }

                // VERSION= is printed more than once; the last occurrence in the tail is taken,
                // and the value stays null if the tail holds none.
                Context.Version = lines.Where(line => line.StartsWith("VERSION="))
                    .Select(line => line["VERSION=".Length..]).LastOrDefault();

                return BuildDone;
            };

            stage.GetNextErrorStage = () =>
            {
                // Only a script failure is translated into a recorded failed build; other errors
                // return null and select no stage here.
                if (Error.Code != "ScriptFailed")
                {
                    return null;
                }

                // The error message is read as the script's output, so the VERSION_TAKEN marker
                // from the exit-3 path can be found in it.
                var lines = Error.Message.Split('\n').Select(line => line.Trim()).ToArray();

                var taken = lines.FirstOrDefault(line => line.StartsWith("VERSION_TAKEN="));

                Context.Refs = new JArray();
                // Refs are reset to an empty array and Context.Version is not set on this path.
                // The failure text is either the taken-version message or the job name plus its
                // last eight non-empty output lines joined with " | ".
                Context.Failure = taken == null
                    ? $"Сборка {Context.Image.Name} не прошла — лог {Context.Job}: {string.Join(" | ", lines.Where(line => line.Length > 0).TakeLast(8))}"
                    : $"Версия {taken["VERSION_TAKEN=".Length..]} образа {Context.Image.Name} уже есть в реестре";
                // The error is cleared here and recreated in BuildFailed from Context.Failure
                // after the row has been marked failed.
                Error = null;

                return BuildFailed;
            };

            return stage;
        }

        /// <summary>
        /// Сборка завершилась — публикация образа в реестре.
        /// </summary>
        public CRUDUpdate<AdapterImageBuildEntity> BuildDone()
        {
            var stage = new CRUDUpdate<AdapterImageBuildEntity>("Сборка удалась");

            stage.GetData = stage =>
            {
                // The patch touches only the listed fields, including the version parsed from the
                // log and BuiltAt as UTC time, on the row created by BuildAdd.
                return CRUDPatch.Of<AdapterImageBuildEntity>(Context.Build.Id)
                    .Set(x => x.Status, "built")
                    .Set(x => x.Version, Context.Version)
                    .Set(x => x.Refs, Context.Refs)
                    .Set(x => x.BuiltAt, DateTime.UtcNow);
            };

            stage.GetNextStage = result =>
            {
                Context.Build = result.Model;

                // The issue history is written only when the build was started for an issue;
                // image-only builds finish directly.
                if (InitObject.IssueId != null)
                {
                    return HistoryAdd;
                }

                return Success;
            };

            return stage;
        }

        /// <summary>
        /// Запись в журнал задачи.
        /// </summary>
        public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> HistoryAdd()
        {
            return new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Журнал задачи")
            {
                GetData = stage =>
                {
                    // Each ref becomes "repository@first 8 commit characters (branch)", joined
                    // with commas, for example "api@0123abcd (main), hub@89ab4567 (feature)".
                    var commits = string.Join(", ", Context.Refs.Select(r => $"{r["Repository"]}@{((string)r["Commit"])[..8]} ({r["Branch"]})"));

                    return new HubTasksHistoryAddInitObject
                    {
                        IssueId = InitObject.IssueId.Value,
                        Kind = "image",
                        Entries =
                        [
                            new()
                            {
                                // The history entry records the image as name:version, with the
                                // version taken from the script output.
                                Field = "Image",
                                NewValue = Context.Image.Name + ":" + Context.Version,
                            },
                        ],
                        Comment = "собран: " + commits,
                    };
                },

                GetNextStage = result =>
                {
                    // The sub-process result is not inspected; the process finishes as a success
                    // once the history entry has been added.
                    return Success;
                },
            };
        }

        /// <summary>
        /// Сборка не удалась.
        /// </summary>
        public CRUDUpdate<AdapterImageBuildEntity> BuildFailed()
        {
            var stage = new CRUDUpdate<AdapterImageBuildEntity>("Сборка не удалась");

            stage.GetData = stage =>
            {
                // Error, Version and Refs come from the values prepared in ImageBuild's error
                // handler.
                return CRUDPatch.Of<AdapterImageBuildEntity>(Context.Build.Id)
                    .Set(x => x.Status, "failed")
                    .Set(x => x.Version, Context.Version)
                    .Set(x => x.Refs, Context.Refs)
                    .Set(x => x.Error, Context.Failure);
            };

            stage.GetNextStage = result =>
            {
                // The failure text becomes the process error, so the Failed stage returns it under
                // the ImageBuildFailed code.
                Error = SALError.Create("ImageBuildFailed", Context.Failure);

                return Failed;
            };

            return stage;
        }

        #endregion
    }
}
