/*
 * Resolves an artifact key (project, category, type name) to its model JSON and optional C#
 * source, read from git in the first project layer that contains the model file. Stages run in a
 * fixed chain: KeyCheck builds both file paths, IssueGet (only when an issue id is given) loads
 * the issue, ProjectLayersGet and LayersGet pick the project's layers that have a repository,
 * RefsPrepare turns them into script arguments, and FileRead runs a shell script on a build agent
 * and parses its single FOUND line. Context carries the values between stages, and Error carries
 * the failure that the Failed stage reports.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autofac;
using ELTATIX.Common.Definitions;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Script.Helpers;
using SAL.Abstractions;
using SAL.Schema;
using SAL.Schema.Filters;
using CRUD.Core;
using CRUD.Core.Contract;
using CRUD.Models.Issue;
using CRUD.Models.Layer;
using CRUD.Models.Project;
using CRUD.Models.ProjectLayer;

namespace ELTATIX.Sources.PROCESS;

[Process("Hub.Layers.Artifacts.Get")]
public class HubLayersArtifactsGet : BaseTypedProcess<HubLayersArtifactsGetInitObject, HubLayersArtifactsGetContext, HubLayersArtifactsGetProcessResult>, IProcessScript
{
    public HubLayersArtifactsGet(JToken initObject, JObject session) : base(initObject, session)
    {
    }

    public override string Layer => "platform";

    public override JournalMode Journal => JournalMode.WhenContentsAreDifferent;

    public StartDefinition Start()
    {
        var stage = new StartDefinition("Start");
        stage.GetNextStage = () => KeyCheck;
        return stage;
    }

    public EndDefinition Failed()
    {
        var stage = new EndDefinition("Failed");
        // Failed relies on the stage that routed here having set Error first; every Failed route
        // in this class does so.
        stage.GetData = stage =>
        {
            return FailedResult(Error);
        };
        return stage;
    }

    public EndDefinition Success()
    {
        var stage = new EndDefinition("Success");
        stage.GetData = stage =>
        {
            // Code is null when the layer's commit has no matching .cs file or that file is empty;
            // Ref is a branch name or commit sha, and Task tells whether the issue's point or the
            // base branch was read.
            return SuccessResult<HubLayersArtifactsGetProcessResult>(new HubLayersArtifactsGetProcessResult
            {
                Layer = Context.Layer,
                Ref = Context.Ref,
                Commit = Context.Commit,
                Task = Context.Task,
                Path = Context.ModelPath,
                Model = Context.Model,
                Code = Context.Code,
            });
        };
        return stage;
    }

    public TransformDefinition KeyCheck()
    {
        var stage = new TransformDefinition("Проверяем ключ");
        stage.GetNextStage = () =>
        {
            var keyPattern = "^[A-Za-z0-9_][A-Za-z0-9_.\\-]*$";

            // Each key part must start with a letter, digit or underscore and may then hold dots
            // and hyphens, but never two dots in a row. For example "Orders", "v1.2" and "a-b"
            // pass, while ".x", "a..b" and "a/b" fail. Because slashes and ".." are rejected, no
            // part can leave the MODELS or SOURCES folder in the paths built below.
            if (new[] { InitObject.Project, InitObject.Category, InitObject.TypeName }.Any(x => string.IsNullOrEmpty(x) || !Regex.IsMatch(x, keyPattern) || x.Contains("..")))
            {
                Error = SALError.Create("KeyInvalid", $"Ключ {InitObject.Project}/{InitObject.Category}/{InitObject.TypeName} не похож на ключ артефакта");
                return Failed;
            }

            Context.ModelPath = $"MODELS/{InitObject.Project}/{InitObject.Category}/{InitObject.TypeName}.json";
            Context.CodePath = $"SOURCES/{InitObject.Project}/{InitObject.Category}/{InitObject.TypeName}.cs";

            if (InitObject.IssueId != null)
            {
                return IssueGet;
            }

            return ProjectLayersGet;
        };
        return stage;
    }

    public CRUDGet<IssueEntity> IssueGet()
    {
        var stage = new CRUDGet<IssueEntity>("Получаем задачу");
        stage.GetData = stage =>
        {
            return new CRUDGetRequest { Id = InitObject.IssueId };
        };
        stage.GetNextStage = result =>
        {
            Context.Issue = result.Model;

            return ProjectLayersGet;
        };
        // Only a missing issue is turned into TaskNotFound and routed to Failed; any other error
        // code returns null.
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

    public CRUDQuery<LayerEntity> LayersGet()
    {
        var stage = new CRUDQuery<LayerEntity>("Получаем слои проекта");
        stage.GetData = stage =>
        {
            // LayerIds comes from ProjectLayersGet, so only layers linked to the project are
            // queried; the optional name filter narrows this to one layer.
            object condition = QB.Condition("long[]", nameof(LayerEntity.Id), "In", Context.LayerIds);
            if (!string.IsNullOrEmpty(InitObject.Layer))
                condition = QB.Filter("And", condition, QB.Condition("string", nameof(LayerEntity.Name), "Equal", InitObject.Layer));

            return new CRUDQueryRequest
            {
                Filter = (FilterNode)QB.Filter("And", condition,
                    QB.Condition("string", nameof(LayerEntity.Repo), "NotEqual", "")),
                OrderBy = new OrderBy
                {
                    Name = nameof(LayerEntity.Id),
                    Desc = false
                }
            };
        };
        stage.GetNextStage = result =>
        {
            Context.Layers = result.Models;

            if (Context.Layers.Length == 0)
            {
                // The error names which case applies: no usable layers at all, or the requested
                // layer is missing or has no repository.
                if (string.IsNullOrEmpty(InitObject.Layer))
                {
                    Error = SALError.Create("LayerNotInProject", $"У проекта {InitObject.ProjectId} нет слоёв с репозиторием");
                }
                else
                {
                    Error = SALError.Create("LayerNotFound", $"Слоя {InitObject.Layer} нет в проекте {InitObject.ProjectId} или у него нет репозитория");
                }

                return Failed;
            }

            return RefsPrepare;
        };
        return stage;
    }

    public TransformDefinition RefsPrepare()
    {
        var stage = new TransformDefinition("Откуда читаем слои");
        stage.GetNextStage = () =>
        {
            var issue = Context.Issue;
            // В задаче слои читаются из точки задачи, вне задачи — из dev/master.
            // Источник можно переопределить явно.
            var source = string.IsNullOrEmpty(InitObject.Source) ? (issue == null ? "base" : "task") : InitObject.Source;
            // Hotfix issues read from master, while every other issue, and a call without an
            // issue, reads from dev.
            Context.BaseBranch = issue?.Kind == "hotfix" ? "master" : "dev";

            var args = new List<string> { Context.ModelPath, Context.CodePath };
            foreach (var layer in Context.Layers)
            {
                var want = "";
                // An open issue, or one with no branch, leaves the point empty, so the script
                // reads the base branch for that layer.
                if (source == "task" && issue != null && issue.Status != "open" && !string.IsNullOrEmpty(issue.Branch))
                {
                    // Точка задачи — коммит с правкой слоя из изменений задачи;
                    // пока задача в работе или на ревью, либо коммита нет — ветка задачи.
                    var change = issue.ArtifactChanges?.OfType<JObject>().FirstOrDefault(x => (string)x["Layer"] == layer.Name);
                    // A finished issue points at the HeadCommit recorded for this layer;
                    // in_progress or code_review issues, or a layer without a recorded commit, use
                    // the issue branch.
                    want = !(issue.Status == "in_progress" || issue.Status == "code_review") && change != null && !string.IsNullOrEmpty((string)change["HeadCommit"])
                        ? (string)change["HeadCommit"]
                        : issue.Branch;
                }
                // Arguments are the two paths followed by one group of four per layer, so two
                // layers give 2 + 8 = 10 arguments; the script's loop consumes them in that order.
                args.AddRange([layer.Name, layer.Repo, want, Context.BaseBranch]);
            }
            Context.ScriptArgs = args.ToArray();
            return FileRead;
        };
        return stage;
    }

    public ScriptDefinition FileRead()
    {
        var stage = new ScriptDefinition("Файл артефакта в git")
        {
            Script =
"""
set -euo pipefail
MODEL="$1"; CODE="$2"; shift 2
mkdir -p /var/lib/builder/diffcache
# Четвёрки: слой, репозиторий, точка задачи (ветка или sha; пусто — нет), основа (dev/master);
# первый слой, где файл модели есть, — слой артефакта
while [ $# -ge 4 ]; do
    NAME="$1"; REPO="$2"; WANT="$3"; BASE="$4"; shift 4
    AUTH=$(printf %s "$REPO" | sed "s|https://|https://oauth2:${GIT_TOKEN}@|")
    # Кэш-клон общий с диффами задач и релизов; под замком — параллельные чтения не делят ссылки
    CACHE="/var/lib/builder/diffcache/$NAME.git"
    (
        flock 9
        if [ ! -d "$CACHE" ]; then
            git clone --bare --quiet "$AUTH" "$CACHE"
        fi
        git -C "$CACHE" remote set-url origin "$REPO"
        git -C "$CACHE" fetch --quiet --prune "$AUTH" '+refs/heads/*:refs/heads/*'
    ) 9>"$CACHE.lock"
    REF="$BASE"; KIND="base"
    if [ -n "$WANT" ] && git -C "$CACHE" rev-parse --verify --quiet "$WANT^{commit}" >/dev/null; then
        REF="$WANT"; KIND="task"
    fi
    SHA=$(git -C "$CACHE" rev-parse "$REF^{commit}")
    if git -C "$CACHE" cat-file -e "$SHA:$MODEL" 2>/dev/null; then
        MODEL_B64=$(git -C "$CACHE" show "$SHA:$MODEL" | base64 -w0)
        CODE_B64="-"
        if git -C "$CACHE" cat-file -e "$SHA:$CODE" 2>/dev/null; then
            CODE_B64=$(git -C "$CACHE" show "$SHA:$CODE" | base64 -w0)
            [ -n "$CODE_B64" ] || CODE_B64="-"
        fi
        echo "FOUND $NAME $REF $SHA $KIND $MODEL_B64 $CODE_B64"
        exit 0
    fi
done
echo "NOTFOUND"
"""
        };
        // The script runs on the named build agent with GIT_TOKEN supplied as a secret, which the
        // script puts into the clone and fetch URLs, and stops after two minutes.
        stage.GetData = stage =>
        {
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = "builder_main";
            return new
            {
                Args = Context.ScriptArgs,
                SecretKeys = new[] { "GIT_TOKEN" },
                ProcessName = "layers_artifacts",
                ProcessStateName = "FileRead",
                Timeout = "00:02:00"
            };
        };
        stage.GetNextStage = () =>
        {
            var foundMarker = "FOUND ";
            // The script prints either one FOUND line and exits, or NOTFOUND, so the first line
            // starting with "FOUND " is the result and its absence means no layer holds the model.
            var found = ((string)Result["LogTail"]).Split('\n').FirstOrDefault(x => x.StartsWith(foundMarker));

            if (found == null)
            {
                Error = SALError.Create("ArtifactNotFound", $"{Context.ModelPath} нет ни в одном слое проекта ({string.Join(", ", Context.Layers.Select(x => x.Name))})");
                return Failed;
            }

            // Fields follow the script's echo: layer name, ref, sha, kind, model base64, code
            // base64 or "-". For "FOUND core dev 1a2b base e30= -" the model decodes to "{}" and
            // Code stays null.
            var parts = found.Trim().Split(' ');
            Context.Layer = parts[1];
            Context.Ref = parts[2];
            Context.Commit = parts[3];
            // The kind is "task" only when the script could resolve the task point to a commit;
            // otherwise it fell back to the base branch.
            Context.Task = parts[4] == "task";
            Context.Model = Encoding.UTF8.GetString(Convert.FromBase64String(parts[5]));
            Context.Code = parts[6] == "-" ? null : Encoding.UTF8.GetString(Convert.FromBase64String(parts[6]));
            return Success;
        };
        return stage;
    }

    public CRUDQuery<ProjectLayerEntity> ProjectLayersGet()
    {
        var stage = new CRUDQuery<ProjectLayerEntity>("Получаем связи слоёв проекта");
        stage.GetData = stage =>
        {
            return new CRUDQueryRequest
            {
                Filter = (FilterNode)QB.Filter("And", QB.Condition("long", nameof(ProjectLayerEntity.ProjectId), "Equal", InitObject.ProjectId)),
            };
        };
        stage.GetNextStage = result =>
        {
            // The layer ids collected here become the In list for LayersGet; a project link table
            // with duplicates simply repeats ids in that list.
            Context.LayerIds = result.Models.Select(x => x.LayerId).ToArray();
            return LayersGet;
        };
        return stage;
    }

}
