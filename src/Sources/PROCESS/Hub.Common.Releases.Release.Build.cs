/*
 * Drives one release build as a chain of stages, each Success handler returning the next stage, so
 * the order is fixed by these return values. The chain registers a server operation, builds the
 * matching adapter images one at a time, and runs agent command steps that clone layers, compile,
 * pack, plan migrations and push images. Finally it patches the release to built. All state
 * travels through Context: LogName, JobName, OperationId, BaseArgs, Core and the adapter maps are
 * written by earlier stages and read by later ones. Every agent step uses the builder_main handler
 * and the shared log file.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using SAL.Abstractions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    public partial class HubCommonReleasesBuild : BaseTypedProcess<HubCommonReleasesBuildInitObject, HubCommonReleasesBuildContext, HubCommonReleasesBuildProcessResult>, IProcessScript
    {
        /// <summary>
        /// Sets the base log name. For project "shop" and version "1.2.0" it becomes
        /// "build_shop_1.2.0". The operation id is appended later.
        /// </summary>
        private Func<IStageDefinition> ProjectLoadSuccess(CRUD.Core.Contract.CRUDModelResult<CRUD.Models.Release.ReleaseEntity> result)
        {
            Context.LogName = $"build_{Context.Project.Name}_{Context.Version}";
            return OperationAdd;
        }

        /// <summary>
        /// Only a LimitReached error is turned into a rejection. It is rewritten as
        /// ReleaseNotCandidate, and its code and message are copied into Context for the Reject
        /// stage. Any other error code yields null here.
        /// </summary>
        private Func<IStageDefinition> ProjectLoadError()
        {
            if (Error.Code != "LimitReached") return null;
            Error = SALError.Create("ReleaseNotCandidate", $"Релиз #{Context.ReleaseId} перестал быть кандидатом");
            Context.RejectCode = Error.Code;
            Context.RejectMessage = Error.Message;
            return Reject;
        }

        /// <summary>
        /// The server id is fixed at 1. ProcessId is unboxed straight to long, so the session value
        /// has to be a boxed long, or the cast throws.
        /// </summary>
        private CRUD.Models.ServerOperation.ServerOperationEntity OperationAddSetModel(ELTATIX.Common.Definitions.Stages.Definitions.CRUDData stage)
        {
            return new CRUD.Models.ServerOperation.ServerOperationEntity
            {
                ServerId = 1,
                Type = "Release.Build",
                Status = "running",
                ProcessId = (long)Session["ProcessId"],
                Summary = $"{Context.Project.Name} {Context.Version} — сборка бандла (ветка {Context.BuildBranch})"
            };
        }

        /// <summary>
        /// Once the operation row exists, its id is added to the log name, for example
        /// "build_shop_1.2.0" with id 57 becomes "build_shop_1.2.0_57". The job name reuses that
        /// value. BaseArgs here use the Core versions known at this point and are rebuilt after
        /// adapters are applied.
        /// </summary>
        private Func<IStageDefinition> OperationAddSuccess(CRUD.Core.Contract.CRUDModelResult<CRUD.Models.ServerOperation.ServerOperationEntity> result)
        {
            Context.OperationId = result.Model.Id;
            Context.LogName = $"{Context.LogName}_{Context.OperationId}";
            Context.JobName = Context.LogName;
            Context.BaseArgs = new string[] { Context.JobName, Context.BuildBranch, Context.Version, (string)Context.Core["Sdk"], Context.Project.Name, (string)Context.Core["Eltatix"], (string)Context.Core["Crud"], (string)Context.Core["Ph"], (string)Context.Core["Dynamic"] };
            return OperationLogFile;
        }

        /// <summary>
        /// This runs after OperationAddSuccess, so LogName already carries the operation id and the
        /// file path is unique per operation.
        /// </summary>
        private CRUD.Core.Contract.CRUDUpdateRequest<CRUD.Models.ServerOperation.ServerOperationEntity> OperationLogFileSetModel(ELTATIX.Common.Definitions.Stages.Definitions.CRUDData stage)
        {
            return CRUD.Core.Contract.CRUDPatch.Of<CRUD.Models.ServerOperation.ServerOperationEntity>(Context.OperationId)
                .Set(x => x.LogFile, "/var/lib/sal-agent/operations/" + Context.LogName + ".log");
        }

        private Func<IStageDefinition> OperationLogFileSuccess(CRUD.Core.Contract.CRUDModelResult<CRUD.Models.ServerOperation.ServerOperationEntity> result)
        {
            return ReleaseSetOperation;
        }

        /// <summary>
        /// Links the release to this operation and its log, so the release record points at the
        /// build output while it runs.
        /// </summary>
        private CRUD.Core.Contract.CRUDUpdateRequest<CRUD.Models.Release.ReleaseEntity> ReleaseSetOperationSetModel(ELTATIX.Common.Definitions.Stages.Definitions.CRUDData stage)
        {
            return CRUD.Core.Contract.CRUDPatch.Of<CRUD.Models.Release.ReleaseEntity>(Context.ReleaseId)
                .Set(x => x.OperationId, Context.OperationId)
                .Set(x => x.LogName, Context.LogName);
        }

        private Func<IStageDefinition> ReleaseSetOperationSuccess(CRUD.Core.Contract.CRUDModelResult<CRUD.Models.Release.ReleaseEntity> result)
        {
            return AdaptersPlan;
        }

        /// <summary>
        /// Keeps only adapters whose Repositories share at least one entry with CodeRepositories.
        /// It then puts the nuget kind first, which OrderBy does without reordering adapters within
        /// each group. Only names are queued, and the queue is drained one entry per
        /// AdapterBuildNext call.
        /// </summary>
        private Func<IStageDefinition> AdaptersPlanSuccess()
        {
            Context.AdapterQueue = Context.Adapters
                .Where(a => ((JToken)a.Repositories).ToObject<string[]>().Any(r => Context.CodeRepositories.Contains(r)))
                .OrderBy(a => a.Kind == "nuget" ? 0 : 1)
                .Select(a => a.Name)
                .ToArray();
            return AdapterBuildNext;
        }

        /// <summary>
        /// Pops the head of the queue. An empty queue gives a null CurrentAdapter, which ends the
        /// loop and moves on to AdaptersApply. Otherwise AdapterBuild runs, and its success handler
        /// returns here.
        /// </summary>
        private Func<IStageDefinition> AdapterBuildNextSuccess()
        {
            Context.CurrentAdapter = Context.AdapterQueue.FirstOrDefault();

            Context.AdapterQueue = Context.AdapterQueue.Skip(1).ToArray();

            return Context.CurrentAdapter != null ? AdapterBuild : AdaptersApply;
        }

        /// <summary>
        /// The child build gets the adapter name as its image and builds from the same branch as
        /// the release.
        /// </summary>
        private HubCommonAdaptersImagesBuildInitObject AdapterBuildSetModel(ELTATIX.Common.Definitions.Stages.Definitions.SubData stage)
        {
            return new HubCommonAdaptersImagesBuildInitObject
            {
                Image = Context.CurrentAdapter,
                Branch = Context.BuildBranch
            };
        }

        /// <summary>
        /// Records the child build's version and refs under the adapter name. ReleaseBuiltSetModel
        /// later reads these refs to decide the Built flag for each adapter.
        /// </summary>
        private Func<IStageDefinition> AdapterBuildSuccess(HubCommonAdaptersImagesBuildProcessResult result)
        {
            Context.AdapterVersions[Context.CurrentAdapter] = result.Build.Version;
            Context.AdapterRefs[Context.CurrentAdapter] = result.Build.Refs;
            return AdapterBuildNext;
        }

        /// <summary>
        /// Core is rebuilt from AdapterVersions under five fixed adapter names. Those entries are
        /// read whether or not the adapters were in the build queue.
        /// </summary>
        private Func<IStageDefinition> AdaptersApplySuccess()
        {
            Context.Core = new JObject
            {
                ["Sdk"] = Context.AdapterVersions["sdk"],
                ["Eltatix"] = Context.AdapterVersions["eltatix-runtime"],
                ["Crud"] = Context.AdapterVersions["crud-runtime"],
                ["Ph"] = Context.AdapterVersions["processhandler-runtime"],
                ["Dynamic"] = Context.AdapterVersions["dynamic-configurator"]
            };
            // BaseArgs must be rebuilt because Core just changed. Agent steps read these arguments
            // by position: job, branch, version, sdk, project, then the four runtime versions.
            Context.BaseArgs = new string[] { Context.JobName, Context.BuildBranch, Context.Version, (string)Context.Core["Sdk"], Context.Project.Name, (string)Context.Core["Eltatix"], (string)Context.Core["Crud"], (string)Context.Core["Ph"], (string)Context.Core["Dynamic"] };
            return CloneLayers;
        }

        /// <summary>
        /// Appends one triple per layer: name, repo, and the previous commit, or "-" when there is
        /// none. For example, layer "core" in repo "r" with no previous commit adds "core", "r",
        /// "-".
        /// </summary>
        private object CloneLayersAction(ELTATIX.Common.Definitions.Stages.Definitions.CommandData stage)
        {
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = "builder_main";
            var commits = Context.Layers.SelectMany(l => new[] { l.Name, l.Repo, (string)Context.PrevCommits[l.Name] ?? "-" });
            return new
            {
                arguments = Context.BaseArgs.Concat(commits).ToArray(),
                secrets = new[] { "GIT_TOKEN" },
                logFile = Context.LogName,
                step = "CloneLayers",
                timeout = "00:05:00"
            };
        }

        /// <summary>
        /// Parses the tail of the clone log. A "COMMITS " line is split on spaces, so each of its
        /// tokens is checked on its own. COMMIT entries are name:hash:count, and CHANGES_B64 and
        /// DIFF_B64 lines carry base64 payloads.
        /// </summary>
        private Func<IStageDefinition> CloneLayersSuccess()
        {
            Context.LayerCommits = new JObject();
            Context.Changes = new JArray();
            const string changesMarker = "CHANGES_B64=";
            const string diffMarker = "DIFF_B64=";
            var diffFiles = new JArray();
            foreach (var line in ((string)Result["LogTail"]).Split('\n').SelectMany(l => l.StartsWith("COMMITS ") ? l.Split(' ') : new[] { l }))
            {
                if (line.StartsWith("COMMIT:"))
                {
                    var parts = line.Split(':');
                    var layer = parts[1];
                    var hash = parts[2];
                    // A count above 30 adds a placeholder entry with empty hash, date and author,
                    // noting how many commits there were. The listed entries are the last 30.
                    var count = int.Parse(parts[3]);
                    Context.LayerCommits[layer] = hash;

                    if (count > 30)
                    {
                        Context.Changes.Add(JObject.FromObject(new { repository = layer, hash = "", date = "", author = "", subject = $"… всего {count} коммитов, показаны последние 30" }));
                    }
                }
                if (line.StartsWith(changesMarker) && line.Length > changesMarker.Length)
                {
                    var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(changesMarker.Length).Trim()));
                    // Records are separated by the ASCII record separator (U+001E) and fields by
                    // the unit separator (U+001F). Five fields are read in order: repository,
                    // hash, date, author, subject.
                    foreach (var record in json.Split('\u001E'))
                    {
                        if (string.IsNullOrWhiteSpace(record)) continue;
                        var fields = record.Split('\u001F');
                        Context.Changes.Add(JObject.FromObject(new { repository = fields[0].Trim(), hash = fields[1], date = fields[2], author = fields[3], subject = fields[4] }));
                    }
                }
                if (line.StartsWith(diffMarker) && line.Length > diffMarker.Length)
                {
                    var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(diffMarker.Length).Trim()));
                    // Each line is tab-separated: layer, status, then paths. A status starting
                    // with R carries two paths and the fourth field is taken. For example,
                    // "core\tR090\ta/x.cs\tb/x.cs" gives path "b/x.cs" and type renamed.
                    foreach (var rec in json.Split('\n'))
                    {
                        if (string.IsNullOrWhiteSpace(rec)) continue;
                        var f = rec.Split('\t');
                        var layer = f[0].Trim();
                        var status = f[1].Trim();
                        var path = f[status.StartsWith("R") ? 3 : 2].Trim();
                        var changeType = status.StartsWith("A") ? "added" : status.StartsWith("D") ? "deleted" : status.StartsWith("R") ? "renamed" : "modified";

                        var segments = path.Split('/');
                        // The second path segment sets the artifact type when there are at least
                        // three segments. The key is the file name without its last extension. For
                        // example, "src/CRUD/Orders.json" gives type CRUD and key Orders, while a
                        // name starting with a dot gives an empty key.
                        var isGit = segments.Length >= 3 && (segments[1] == "ELTATIX" || segments[1] == "CRUD" || segments[1] == "FPH" || segments[1] == "BPH");
                        var file = segments[segments.Length - 1];
                        var dot = file.LastIndexOf('.');
                        diffFiles.Add(JObject.FromObject(new { Layer = layer, path, changeType, artifactType = isGit ? segments[1] : "", artifactKey = isGit && dot > 0 ? file.Substring(0, dot) : "" }));
                    }
                }
            }

            // Only layers with at least one diff file appear here. Each pairs the previous commit
            // with the newly cloned commit and lists that layer's files.
            Context.ArtifactChanges = new JArray(Context.Layers
                .Where(l => diffFiles.OfType<JObject>().Any(f => (string)f["Layer"] == l.Name))
                .Select(l => JObject.FromObject(new { layer = l.Name, from = (string)Context.PrevCommits[l.Name], to = (string)Context.LayerCommits[l.Name], files = new JArray(diffFiles.OfType<JObject>().Where(f => (string)f["Layer"] == l.Name)) })));
            return GenerateCsproj;
        }

        private object GenerateCsprojAction(ELTATIX.Common.Definitions.Stages.Definitions.CommandData stage)
        {
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = "builder_main";
            return new
            {
                arguments = Context.BaseArgs,
                logFile = Context.LogName,
                step = "GenerateCsproj"
            };
        }

        private Func<IStageDefinition> GenerateCsprojSuccess()
        {
            return BuildBundle;
        }

        /// <summary>
        /// Uses the same positional arguments as GenerateCsproj, but with a ten-minute timeout.
        /// </summary>
        private object BuildBundleAction(ELTATIX.Common.Definitions.Stages.Definitions.CommandData stage)
        {
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = "builder_main";
            return new
            {
                arguments = Context.BaseArgs,
                logFile = Context.LogName,
                step = "BuildBundle",
                timeout = "00:10:00"
            };
        }

        private Func<IStageDefinition> BuildBundleSuccess()
        {
            return CollectLayers;
        }

        /// <summary>
        /// Passes the same layer triples as CloneLayers, so the agent sees the previous commits
        /// again.
        /// </summary>
        private object CollectLayersAction(ELTATIX.Common.Definitions.Stages.Definitions.CommandData stage)
        {
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = "builder_main";
            var commits = Context.Layers.SelectMany(l => new[] { l.Name, l.Repo, (string)Context.PrevCommits[l.Name] ?? "-" });
            return new
            {
                arguments = Context.BaseArgs.Concat(commits).ToArray(),
                logFile = Context.LogName,
                step = "CollectLayers"
            };
        }

        private Func<IStageDefinition> CollectLayersSuccess()
        {
            return WriteManifest;
        }

        private object WriteManifestAction(ELTATIX.Common.Definitions.Stages.Definitions.CommandData stage)
        {
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = "builder_main";
            var commits = Context.Layers.SelectMany(l => new[] { l.Name, l.Repo, (string)Context.PrevCommits[l.Name] ?? "-" });
            // Lists every configured adapter, not only the queued ones. The list is serialized as
            // one compact JSON argument, placed between BaseArgs and the layer triples.
            var adapters = new JArray(Context.Adapters.Select(a => new JObject
            {
                ["Image"] = a.Name,
                ["Version"] = Context.AdapterVersions[a.Name]
            }));
            return new
            {
                arguments = Context.BaseArgs.Concat(new[] { adapters.ToString(Newtonsoft.Json.Formatting.None) }).Concat(commits).ToArray(),
                logFile = Context.LogName,
                step = "WriteManifest"
            };
        }

        private Func<IStageDefinition> WriteManifestSuccess()
        {
            return PackPush;
        }

        private object PackPushAction(ELTATIX.Common.Definitions.Stages.Definitions.CommandData stage)
        {
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = "builder_main";
            return new
            {
                arguments = Context.BaseArgs,
                secrets = new[] { "NUGET_PUSH" },
                logFile = Context.LogName,
                step = "PackPush",
                timeout = "00:05:00"
            };
        }

        private Func<IStageDefinition> PackPushSuccess()
        {
            return MigrationsPlan;
        }

        /// <summary>
        /// This is the only command action here that leaves CommandHandlerType and
        /// CommandHandlerName as they are. Its payload names the package as the project name plus
        /// "-app" and gives both the new and previous versions.
        /// </summary>
        private object MigrationsPlanAction(ELTATIX.Common.Definitions.Stages.Definitions.CommandData stage)
        {
            return new
            {
                package = Context.Project.Name + "-app",
                version = Context.Version,
                prevVersion = Context.PrevVersion,
                source = "https://nuget.example/v3"
            };
        }

        private Func<IStageDefinition> MigrationsPlanSuccess()
        {
            // The step result is cast to JObject, so a result of any other shape throws here.
            Context.MigrationsPlan = (JObject)Result;
            return WriteMigrations;
        }

        private object WriteMigrationsAction(ELTATIX.Common.Definitions.Stages.Definitions.CommandData stage)
        {
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = "builder_main";
            // The plan is sent as a single compact JSON argument. Its string length is capped at
            // 120000, and a longer plan throws before the command is issued.
            var plan = ((JToken)Context.MigrationsPlan).ToString(Newtonsoft.Json.Formatting.None);

            if (plan.Length > 120000) throw new InvalidOperationException($"План миграций {plan.Length} байт — больше предела аргумента агента");

            return new
            {
                arguments = Context.BaseArgs.Concat(new[] { plan }).ToArray(),
                logFile = Context.LogName,
                step = "WriteMigrations",
                timeout = "00:02:00"
            };
        }

        private Func<IStageDefinition> WriteMigrationsSuccess()
        {
            return BuildImages;
        }

        private object BuildImagesAction(ELTATIX.Common.Definitions.Stages.Definitions.CommandData stage)
        {
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = "builder_main";
            return new
            {
                arguments = Context.BaseArgs,
                logFile = Context.LogName,
                step = "BuildImages",
                timeout = "00:05:00"
            };
        }

        private Func<IStageDefinition> BuildImagesSuccess()
        {
            return RegistryPush;
        }

        /// <summary>
        /// Pushing is the only step that receives the registry credentials, passed by secret name.
        /// </summary>
        private object RegistryPushAction(ELTATIX.Common.Definitions.Stages.Definitions.CommandData stage)
        {
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = "builder_main";
            return new
            {
                arguments = Context.BaseArgs,
                secrets = new[] { "REGISTRY_USER", "REGISTRY_PASSWORD" },
                logFile = Context.LogName,
                step = "RegistryPush",
                timeout = "00:05:00"
            };
        }

        private Func<IStageDefinition> RegistryPushSuccess()
        {
            return ReleaseBuilt;
        }

        /// <summary>
        /// Image tags follow project-suffix:version, for example "shop-eltatix:1.2.0". An adapter
        /// counts as Built when its recorded refs are non-null.
        /// </summary>
        private CRUD.Core.Contract.CRUDUpdateRequest<CRUD.Models.Release.ReleaseEntity> ReleaseBuiltSetModel(ELTATIX.Common.Definitions.Stages.Definitions.CRUDData stage)
        {
            var layerArray = new JArray(Context.Layers.Select(l => JObject.FromObject(new { name = l.Name, repo = l.Repo, commit = (string)Context.LayerCommits[l.Name] })));
            var images = new[] { "eltatix", "processhandler-front", "processhandler-back", "configurator" }.Select(s => Context.Project.Name + "-" + s + ":" + Context.Version);
            return CRUD.Core.Contract.CRUDPatch.Of<CRUD.Models.Release.ReleaseEntity>(Context.ReleaseId)
                .Set(x => x.Status, "built")
                .Set(x => x.BuiltAt, DateTime.UtcNow)
                .Set(x => x.Layers, layerArray)
                .Set(x => x.Images, new JArray(images))
                .Set(x => x.Core, Context.Core)
                .Set(x => x.Adapters, new JArray(Context.Adapters.Select(a => new JObject { ["Image"] = a.Name, ["Version"] = Context.AdapterVersions[a.Name], ["Built"] = Context.AdapterRefs[a.Name] != null, ["Refs"] = Context.AdapterRefs[a.Name] })))
                .Set(x => x.Repositories, new JArray(Context.CodeRepositories))
                .Set(x => x.Changes, Context.Changes)
                .Set(x => x.ArtifactChanges, Context.ArtifactChanges)
                .Set(x => x.Migrations, Context.MigrationsPlan)
                .When(QB.Filter("And", QB.Condition("string", "Status", "Equal", "building")));
        }

        private Func<IStageDefinition> ReleaseBuiltSuccess(CRUD.Core.Contract.CRUDModelResult<CRUD.Models.Release.ReleaseEntity> result)
        {
            return OperationSucceed;
        }
    }
}
