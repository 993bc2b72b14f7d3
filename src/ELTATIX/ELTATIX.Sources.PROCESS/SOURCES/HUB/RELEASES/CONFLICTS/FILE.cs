/*
 * Returns the three versions of one conflicted file in a release: the shared base and the two
 * sides, each with a flag saying whether it exists. The process runs Start, then ReleaseGet, then
 * LayerGet or RepositoryGet depending on the target kind, then FileGet and Success. A check that
 * fails ends in Failed with Error set. Stages share state through Context: ReleaseGet stores the
 * commit ids, the lookup stage stores the repository address, and FileGet fills in the file
 * contents, which Success copies into the result alongside the request fields.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using CRUD.Core.Contract;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Layer;
using CRUD.Models.Release;
using Newtonsoft.Json.Linq;
using SAL.Schema.Filters;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Request: a release id plus the target name and file path, which must both appear in that
    /// release's recorded conflict.
    /// </summary>
    public class HubReleasesConflictsFileInitObject
    {
        [Required]
        public long ReleaseId { get; set; }

        [Required]
        public string Target { get; set; }

        [Required]
        public string Path { get; set; }
    }

    /// <summary>
    /// Working state filled stage by stage. The three *Commit fields come from the conflict record;
    /// the text and *Exists fields come from the builder script output. A field missing from that
    /// output keeps its default, null or false.
    /// </summary>
    public class HubReleasesConflictsFileContext
    {
        public ReleaseEntity Release { get; set; }
        public string Kind { get; set; }
        public string Repo { get; set; }
        public string BaseCommit { get; set; }
        public string OursCommit { get; set; }
        public string TheirsCommit { get; set; }
        public string Base { get; set; }
        public string Ours { get; set; }
        public string Theirs { get; set; }
        public bool BaseExists { get; set; }
        public bool OursExists { get; set; }
        public bool TheirsExists { get; set; }
    }

    /// <summary>
    /// Output built by Success; ReleaseId, Target and Path echo the request unchanged.
    /// </summary>
    public class HubReleasesConflictsFileProcessResult
    {
        public long ReleaseId { get; set; }
        public string Target { get; set; }
        public string Path { get; set; }
        public string Base { get; set; }
        public string Ours { get; set; }
        public string Theirs { get; set; }
        public bool BaseExists { get; set; }
        public bool OursExists { get; set; }
        public bool TheirsExists { get; set; }
    }

    /// <summary>
    /// Error codes assigned to Error. Each constant's value equals its own name, and its
    /// Description explains the case.
    /// </summary>
    public class HubReleasesConflictsFileErrors
    {
        [Description("Релиза нет — удалён или ссылка устарела")]
        public const string ReleaseNotFound = nameof(ReleaseNotFound);

        [Description("Релиз не на паузе конфликта — решать нечего")]
        public const string ReleaseNotInConflict = nameof(ReleaseNotInConflict);

        [Description("Такого файла в конфликте релиза нет")]
        public const string ConflictFileNotFound = nameof(ConflictFileNotFound);
    }

    [global::ELTATIX.Common.Definitions.Process.Process("Hub.Releases.Conflicts.File")]
    public class HubReleasesConflictsFile : BaseTypedProcess<HubReleasesConflictsFileInitObject, HubReleasesConflictsFileContext, HubReleasesConflictsFileProcessResult>, IProcessScript
    {
        public HubReleasesConflictsFile(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer
        {
            get { return "platform"; }
        }

        /// <summary>
        /// Entry stage; the process always begins by loading the release.
        /// </summary>
        public StartDefinition Start()
        {
            return new StartDefinition("Start")
            {
                GetNextStage = () => ReleaseGet
            };
        }

        /// <summary>
        /// Terminal stage for every rejected request; it reports whatever Error the previous stage
        /// set.
        /// </summary>
        public EndDefinition Failed()
        {
            return new EndDefinition("Failed")
            {
                GetData = stage =>
                {
                    return FailedResult(Error);
                },
            };
        }

        public EndDefinition Success()
        {
            return new EndDefinition("Success")
            {
                GetData = stage =>
                {
                    return SuccessResult(new HubReleasesConflictsFileProcessResult()
                    {
                        ReleaseId = InitObject.ReleaseId,
                        Target = InitObject.Target,
                        Path = InitObject.Path,
                        Base = Context.Base,
                        Ours = Context.Ours,
                        Theirs = Context.Theirs,
                        BaseExists = Context.BaseExists,
                        OursExists = Context.OursExists,
                        TheirsExists = Context.TheirsExists,
                    });
                },
            };
        }

        public CRUDGet<ReleaseEntity> ReleaseGet()
        {
            return new CRUDGet<ReleaseEntity>("Получаем релиз")
            {
                GetData = stage =>
                {
                    return new CRUDGetRequest() { Id = InitObject.ReleaseId };
                },
                GetNextStage = result =>
                {
                    Context.Release = result.Model;

                    // Only a release paused in the "conflict" status can be read; any other status
                    // ends in Failed with ReleaseNotInConflict.
                    if (Context.Release.Status != "conflict")
                    {
                        Error = SAL.Abstractions.SALError.Create(
                            HubReleasesConflictsFileErrors.ReleaseNotInConflict,
                            $"Релиз #{InitObject.ReleaseId} ({Context.Release.Status}) не на паузе конфликта");
                        return Failed;
                    }

                    // Conflict is expected to hold a Targets array of objects. The first object
                    // whose Name equals the requested target is used, so any later entries with
                    // the same name are ignored.
                    var targetInfo = ((JArray)Context.Release.Conflict["Targets"])
                        .OfType<JObject>()
                        .FirstOrDefault(t => (string)t["Name"] == InitObject.Target);

                    // The path must match an entry of that target's Files exactly, using a
                    // case-sensitive ordinal comparison. An unknown target or an unknown path both
                    // give ConflictFileNotFound.
                    if (targetInfo == null || !targetInfo["Files"].ToObject<string[]>().Contains(InitObject.Path))
                    {
                        Error = SAL.Abstractions.SALError.Create(
                            HubReleasesConflictsFileErrors.ConflictFileNotFound,
                            $"В конфликте релиза #{InitObject.ReleaseId} нет файла {InitObject.Target}/{InitObject.Path}");
                        return Failed;
                    }

                    // These commit ids become the BASE, OURS and THEIRS arguments of the builder
                    // script.
                    Context.Kind = (string)targetInfo["Kind"];
                    Context.BaseCommit = (string)targetInfo["Base"];
                    Context.OursCommit = (string)targetInfo["Ours"];
                    Context.TheirsCommit = (string)targetInfo["Theirs"];

                    // Only the kind "layer" is looked up among layers; any other value, including
                    // null, is treated as a code repository. Both branches store Context.Repo and
                    // then continue to FileGet.
                    return Context.Kind == "layer" ? LayerGet : RepositoryGet;
                },
                GetNextErrorStage = () =>
                {
                    // A missing release is reported as ReleaseNotFound. For any other error code
                    // this returns null, so no stage is chosen here.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SAL.Abstractions.SALError.Create(
                            HubReleasesConflictsFileErrors.ReleaseNotFound,
                            $"Релиза #{InitObject.ReleaseId} нет");
                        return Failed;
                    }
                    return null;
                }
            };
        }

        public CRUDQuerySingle<LayerEntity> LayerGet()
        {
            return new CRUDQuerySingle<LayerEntity>("Получаем слой")
            {
                GetData = stage =>
                {
                    // Finds the single layer whose Name equals the target; its Repo is the address
                    // the script clones and fetches from.
                    return new CRUDQuerySingleRequest
                    {
                        Filter = QB.Filter(
                            "And",
                            QB.Condition("string", nameof(LayerEntity.Name), "Equal", InitObject.Target)
                        )
                    };
                },
                GetNextStage = result =>
                {
                    Context.Repo = result.Model.Repo;

                    return FileGet;
                }
            };
        }

        public ScriptDefinition FileGet()
        {
            // The script keeps one bare clone per target name in a shared cache and fetches all
            // branches into it. For each side it exits with an error if the commit is absent from
            // the cache. Otherwise it prints SIDE_EXISTS=1 or 0 and SIDE_B64 holding at most the
            // first 300000 bytes of the file, or an empty value when the file does not exist at
            // that commit.
            return new ScriptDefinition("Три версии файла")
            {
                Script = @"set -euo pipefail
NAME=""$1""; REPO=""$2""; BASE=""$3""; OURS=""$4""; THEIRS=""$5""; FILE=""$6""
export GIT_TOKEN
AUTH=(-c credential.helper= -c 'credential.helper=!f() { echo username=oauth2; echo ""password=$GIT_TOKEN""; }; f')
# Тот же кэш-клон, что у диффа задач и релизов
CACHE=""/var/lib/builder/diffcache/$NAME.git""
if [ ! -d ""$CACHE"" ]; then
    mkdir -p /var/lib/builder/diffcache
    git ""${AUTH[@]}"" clone --bare --quiet ""$REPO"" ""$CACHE""
fi
git ""${AUTH[@]}"" -C ""$CACHE"" fetch --quiet --prune ""$REPO"" '+refs/heads/*:refs/heads/*'
for SIDE in BASE OURS THEIRS; do
    SHA=""${!SIDE}""
    # Коммита нет в кэше — аномалия (запись конфликта ссылается на него): падение, Manual
    git -C ""$CACHE"" cat-file -e ""$SHA^{commit}""
    if git -C ""$CACHE"" cat-file -e ""$SHA:$FILE"" 2>/dev/null; then
        git -C ""$CACHE"" show ""$SHA:$FILE"" | head -c 300000 > /tmp/conflict.$$
        echo ""${SIDE}_EXISTS=1""
    else
        : > /tmp/conflict.$$
        echo ""${SIDE}_EXISTS=0""
    fi
    echo ""${SIDE}_B64=$(base64 -w0 /tmp/conflict.$$)""
done
rm -f /tmp/conflict.$$",
            GetData = stage =>
            {
                // Runs on the builder_main agent. GIT_TOKEN is passed as a secret variable, which
                // the script exports for its inline credential helper.
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = "builder_main";

                // Order matters here: the array maps to the script's $1..$6 (NAME, REPO, BASE,
                // OURS, THEIRS, FILE). The target name also names the cache directory.
                var commandArgs = new []{ InitObject.Target, Context.Repo, Context.BaseCommit, Context.OursCommit, Context.TheirsCommit, InitObject.Path };
                var secretVars = new []{ "GIT_TOKEN" };

                // GroupKey is built from the release id, so every file read for one release shares
                // a key; the script is given two minutes.
                return new
                {
                    Args = commandArgs,
                    SecretVars = secretVars,
                    GroupKey = $"conflict_{InitObject.ReleaseId}",
                    CommandName = "FileGet",
                    Timeout = "00:02:00"
                };
            },
            GetNextStage = () =>
            {
                // A failed script, for example one where a commit is missing from the cache,
                // throws here rather than going to Failed.
                if(!(bool)Result["Success"])
                {
                    throw new InvalidOperationException("Скрипт билдера завершился ошибкой — смотреть лог (аномалия, Manual)");
                }

                // Output is read from LogTail line by line; lines without '=' are skipped and
                // unknown keys are ignored.
                foreach(var line in ((string)Result["LogTail"]).Split('\n'))
                {
                    var pos = line.IndexOf('=');
                    if(pos < 0)
                    {
                        continue;
                    }

                    // Splitting at the first '=' keeps base64 padding in the value, and Trim drops
                    // a trailing carriage return. Example: "OURS_EXISTS=0" gives key "OURS_EXISTS"
                    // and value "0", so OursExists becomes false.
                    var key = line.Substring(0, pos);
                    var rawValue = line.Substring(pos + 1).Trim();
                    // Only _B64 values are decoded, as UTF-8. An empty value decodes to an empty
                    // string, which is what the script prints for a missing file.
                    var decoded = key.EndsWith("_B64") ? Encoding.UTF8.GetString(Convert.FromBase64String(rawValue)) : null;

                    switch(key)
                    {
                        case "BASE_EXISTS": Context.BaseExists = rawValue == "1"; break;
                        case "OURS_EXISTS": Context.OursExists = rawValue == "1"; break;
                        case "THEIRS_EXISTS": Context.TheirsExists = rawValue == "1"; break;
                        case "BASE_B64": Context.Base = decoded; break;
                        case "OURS_B64": Context.Ours = decoded; break;
                        case "THEIRS_B64": Context.Theirs = decoded; break;
                    }
                }

                return Success;
            }
            };
        }

        /// <summary>
        /// Works like LayerGet, but looks the target up among code repositories by Name.
        /// </summary>
        public CRUDQuerySingle<AdapterRepositoryEntity> RepositoryGet()
        {
            return new CRUDQuerySingle<AdapterRepositoryEntity>("Получаем репозиторий кода")
            {
                GetData = stage =>
                {
                    return new CRUDQuerySingleRequest
                    {
                        Filter = QB.Filter(
                            "And",
                            QB.Condition("string", nameof(AdapterRepositoryEntity.Name), "Equal", InitObject.Target)
                        )
                    };
                },
                GetNextStage = result =>
                {
                    Context.Repo = result.Model.Repo;

                    return FileGet;
                }
            };
        }
    }
}
