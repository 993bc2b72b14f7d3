/*
 * Returns the text of one file in a release layer as it was at the layer's base and head commits.
 * ReleaseGet loads the release and checks, in order: the change list is non-empty, the requested
 * layer is in it, the path is in that layer's Files, and the repo and both commits are present.
 * Each failed check sets its own error and ends in Failed. DiffGet then runs a git script on
 * builder_main through the agent and decodes the BEFORE_B64 and AFTER_B64 lines of its log tail.
 * Success returns the results together with the commits.
 */
using System;
using System.Linq;
using System.Text;
using CRUD.Core.Contract;
using CRUD.Models.Release;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS;

/// <summary>
/// Вкладка Changes релиза, клик по файлу: файл слоя до и после релиза. Границы — из состава
/// изменений, записанного сборкой (ArtifactChanges: {Layer, FromCommit, ToCommit, Files}), репозиторий —
/// из слоёв релиза (Layers: {Name, Repo, Commit}); git — на builder_main, в том же кэш-клоне, что у диффа задач.
/// </summary>
[Process("Hub.Releases.GetDiff")]
public class HubReleasesGetDiff : BaseTypedProcess<HubReleasesGetDiffInitObject, HubReleasesGetDiffContext, HubReleasesGetDiffProcessResult>, IProcessScript
{
    public HubReleasesGetDiff(JToken initObject, JObject session) : base(initObject, session) { }

    public override string Layer => "platform";

    public StartDefinition Start()
    {
        var stage = new StartDefinition("Start");
        stage.GetNextStage = () => ReleaseGet;
        return stage;
    }

    public EndDefinition Failed()
    {
        var stage = new EndDefinition("Failed");
        stage.GetData = (EndData stage) =>
        {
            return FailedResult(Error);
        };
        return stage;
    }

    public EndDefinition Success()
    {
        var stage = new EndDefinition("Success");
        stage.GetData = (EndData stage) =>
        {
            return SuccessResult(new HubReleasesGetDiffProcessResult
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

    public CRUDGet<ReleaseEntity> ReleaseGet()
    {
        var stage = new CRUDGet<ReleaseEntity>("Получаем релиз");

        stage.GetData = (CRUDData stage) =>
        {
            return new CRUDGetRequest { Id = InitObject.ReleaseId };
        };

        stage.GetNextStage = (CRUDModelResult<ReleaseEntity> result) =>
        {
            Context.Release = result.Model;

            // The null-conditional comparison is false for null, so a missing change list and an
            // empty one both fail.
            if (!(Context.Release.ArtifactChanges?.Count > 0))
            {
                Error = SALError.Create(HubReleasesGetDiffErrors.NoArtifactChanges, $"У релиза {Context.Release.Version} нет состава изменений — он собран до вкладки Changes");
                return Failed;
            }

            // Only JObject entries are considered, and the first one whose Layer equals the
            // requested name exactly is used.
            var change = Context.Release.ArtifactChanges.OfType<JObject>().FirstOrDefault(x => (string)x["Layer"] == InitObject.Layer);
            if (change == null)
            {
                Error = SALError.Create(HubReleasesGetDiffErrors.LayerNotChanged, $"Слой {InitObject.Layer} в релизе {Context.Release.Version} не менялся");
                return Failed;
            }

            // A missing or non-array Files value counts as empty, so it yields PathNotInRelease.
            if (!(change["Files"] as JArray ?? new JArray()).OfType<JObject>().Any(x => (string)x["Path"] == InitObject.Path))
            {
                Error = SALError.Create(HubReleasesGetDiffErrors.PathNotInRelease, $"Файл {InitObject.Path} не входит в изменения слоя {InitObject.Layer} релиза {Context.Release.Version}");
                return Failed;
            }

            // The repo comes from the release's Layers, not from the change entry. A missing layer
            // entry leaves Repo null, which the check below reports as DiffBoundsMissing.
            var layer = Context.Release.Layers?.OfType<JObject>().FirstOrDefault(x => (string)x["Name"] == InitObject.Layer);
            Context.Repo = (string)layer?["Repo"];
            Context.BaseCommit = (string)change["FromCommit"];
            Context.HeadCommit = (string)change["ToCommit"];
            if (string.IsNullOrEmpty(Context.Repo) || string.IsNullOrEmpty(Context.BaseCommit) || string.IsNullOrEmpty(Context.HeadCommit))
            {
                Error = SALError.Create(HubReleasesGetDiffErrors.DiffBoundsMissing, $"У слоя {InitObject.Layer} релиза {Context.Release.Version} нет границ сравнения (Repo/BaseCommit/HeadCommit)");
                return Failed;
            }

            return DiffGet;
        };

        stage.GetNextErrorStage = () =>
        {
            // Only a not-found error becomes ReleaseNotFound. Any other error returns null, so no
            // stage is chosen here.
            if (Error.Code == "EntityNotFound")
            {
                Error = SALError.Create(HubReleasesGetDiffErrors.ReleaseNotFound, $"Релиза #{InitObject.ReleaseId} нет");
                return Failed;
            }
            return null;
        };

        return stage;
    }

    public ScriptDefinition DiffGet()
    {
        var stage = new ScriptDefinition("Файл до и после релиза");

        // AUTH adds GIT_TOKEN as oauth2 credentials to an https URL and is used only on the clone
        // and fetch command lines; origin is set to the plain REPO. Under set -e, cat-file -e ends
        // the script when either commit is missing. show errors are discarded and ignored, so a
        // file absent on one side produces empty output. Each side is capped at 300000 bytes and
        // written to temp files named with the shell's PID.
        stage.Script =
            "set -euo pipefail\n" +
            "NAME=\"$1\"; REPO=\"$2\"; BASE=\"$3\"; HEAD=\"$4\"; FILE=\"$5\"\n" +
            "AUTH=$(printf %s \"$REPO\" | sed \"s|https://|https://oauth2:${GIT_TOKEN}@|\")\n" +
            "# Тот же кэш-клон, что у диффа задач и конфликтов; коммиты релиза остаются в кэше\n" +
            "# и после удаления его ветки — prune снимает только ссылки\n" +
            "CACHE=\"/var/lib/builder/diffcache/$NAME.git\"\n" +
            "if [ ! -d \"$CACHE\" ]; then\n" +
            "    mkdir -p /var/lib/builder/diffcache\n" +
            "    git clone --bare --quiet \"$AUTH\" \"$CACHE\"\n" +
            "fi\n" +
            "git -C \"$CACHE\" remote set-url origin \"$REPO\"\n" +
            "git -C \"$CACHE\" fetch --quiet --prune \"$AUTH\" '+refs/heads/*:refs/heads/*'\n" +
            "# Границы — коммиты из состава релиза; коммита нет в кэше — аномалия: падение, Manual\n" +
            "git -C \"$CACHE\" cat-file -e \"$BASE^{commit}\"\n" +
            "git -C \"$CACHE\" cat-file -e \"$HEAD^{commit}\"\n" +
            "git -C \"$CACHE\" show \"$BASE:$FILE\" 2>/dev/null | head -c 300000 > /tmp/releasebefore.$$ || true\n" +
            "git -C \"$CACHE\" show \"$HEAD:$FILE\" 2>/dev/null | head -c 300000 > /tmp/releaseafter.$$ || true\n" +
            "echo \"BEFORE_B64=$(base64 -w0 /tmp/releasebefore.$$)\"\n" +
            "echo \"AFTER_B64=$(base64 -w0 /tmp/releaseafter.$$)\"\n" +
            "rm -f /tmp/releasebefore.$$ /tmp/releaseafter.$$";

        stage.GetData = (CommandData stage) =>
        {
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = "builder_main";
            // The args order matches $1..$5 in the script. GIT_TOKEN is listed by name only, and
            // the working directory is set per release.
            return new
            {
                args = new[] { InitObject.Layer, Context.Repo, Context.BaseCommit, Context.HeadCommit, InitObject.Path },
                env = new[] { "GIT_TOKEN" },
                workingDir = $"releasediff_{Context.Release.Id}",
                commandName = "DiffGet",
                timeout = "00:02:00"
            };
        };

        stage.GetNextStage = () =>
        {
            // A failed script throws rather than going to Failed, so this outcome does not become
            // a typed process error.
            if (!(bool)Result["Success"])
                throw new InvalidOperationException("Скрипт билдера завершился ошибкой — смотреть лог (аномалия, Manual)");

            // Both sides default to empty. An empty file prints a bare marker with no payload, and
            // the length check skips decoding it. The decoded bytes are read as UTF-8.
            Context.Before = "";
            Context.After = "";
            foreach (var line in ((string)Result["LogTail"]).Split('\n'))
            {
                if (line.StartsWith("BEFORE_B64=") && line.Length > "BEFORE_B64=".Length)
                    Context.Before = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring("BEFORE_B64=".Length).Trim()));
                if (line.StartsWith("AFTER_B64=") && line.Length > "AFTER_B64=".Length)
                    Context.After = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring("AFTER_B64=".Length).Trim()));
            }
            return Success;
        };

        return stage;
    }
}
