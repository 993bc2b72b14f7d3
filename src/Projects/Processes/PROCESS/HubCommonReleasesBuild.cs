/*
 * Runs one stretch of a release build as a chain of stages, where each method returns a stage
 * definition whose GetNextStage names the stage that runs next. A permissions gate runs first and
 * either rejects the run or moves on to load the project's dynamic layers. The release is then
 * marked as building, but only while it is still a candidate. A server operation is logged and
 * linked to the release, and adapters tied to the release's code repositories are built one at a
 * time. Last, the core versions are rebuilt from the adapter results. All stages share state
 * through Context and Session.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using CRUD.Core.Contract;
using CRUD.Models.Layer;
using CRUD.Models.Release;
using CRUD.Models.ServerOperation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    public partial class HubCommonReleasesBuild : BaseTypedProcess<
        HubCommonReleasesBuildInitObject,
        HubCommonReleasesBuildContext,
        HubCommonReleasesBuildProcessResult>, IProcessScript
    {
        public CommandDefinition PermissionsBundleGate() => new CommandDefinition("Гейт: права по слоям бандла", "Dynamic.Permissions.Validate")
        {
            GetData = (stage) => new
            {
                BundleBranch = Context.BuildBranch,
                Layers = Context.Layers.Select(l => l.Name).ToArray()
            },
            GetNextStage = () =>
            {
                // On failure, the gate's error list is turned into a rejection, and no later stage
                // runs.
                if (!(bool)Result["Success"])
                {
                    var errors = ((JArray)Result["Errors"]).Select(x => (string)x).ToArray();

                    // Only the first ten errors go into the message, joined by " | ", after the
                    // layer names joined by ", ". With 12 errors, the message shows 10.
                    Error = SALError.Create("PermissionsBundleGate", $"Права не собираются по слоям бандла ({string.Join(", ", Context.Layers.Select(l => l.Name))}): {string.Join(" | ", errors.Take(10))}");
                    // The code and message are copied into Context as well as Error.
                    Context.RejectCode = Error.Code;
                    Context.RejectMessage = Error.Message;

                    return Reject;
                }

                return DynamicLayersGet;
            }
        };

        public CRUDQuery<LayerEntity> DynamicLayersGet() => new CRUDQuery<LayerEntity>("Получаем dynamic-слои проекта")
        {
            GetData = (stage) => new CRUDQueryRequest()
            {
                Filter = QB.Filter("And",
                    QB.Condition("long[]", nameof(LayerEntity.Id), "In", Context.LayerIds),
                    QB.Condition("string", nameof(LayerEntity.Kind), "Equal", "dynamic"))
            },
            GetNextStage = (result) =>
            {
                // Keeps the names of those Context.LayerIds layers whose Kind is "dynamic".
                Context.DynamicLayers = result.Models.Select(x => x.Name).ToArray();

                // With no dynamic layers, the run skips ArtifactsGet and goes straight to
                // registering the release.
                return Context.DynamicLayers.Length == 0 ? ReleaseRegister : ArtifactsGet;
            }
        };

        /// <summary>
        /// The When filter makes the patch conditional on Status still being "candidate". The patch
        /// sets the status to "building" and records the current process id from Session.
        /// </summary>
        public CRUDUpdate<ReleaseEntity> ReleaseRegister() => new CRUDUpdate<ReleaseEntity>("Регистрируем релиз")
        {
            GetData = (stage) => CRUDPatch.Of<ReleaseEntity>(Context.ReleaseId)
                .Set(x => x.Version, Context.Version)
                .Set(x => x.Branch, Context.BuildBranch)
                .Set(x => x.Status, "building")
                .Set(x => x.Core, Context.Core)
                .Set(x => x.ProcessId, (long?)(long)Session["ProcessId"])
                .When(QB.Filter("And", QB.Condition("string", nameof(ReleaseEntity.Status), "Equal", "candidate"))),
            GetNextStage = (result) =>
            {
                // The log name comes from the project and version, for example project "hub" and
                // version "1.2" give "build_hub_1.2".
                Context.LogName = $"build_{Context.Project.Name}_{Context.Version}";

                return OperationAdd;
            },
            GetNextErrorStage = () =>
            {
                // Any error other than LimitReached returns null. LimitReached alone is reported
                // as the release having stopped being a candidate.
                if (Error.Code != "LimitReached")
                    return null;

                Error = SALError.Create("ReleaseNotCandidate", $"Релиз #{Context.ReleaseId} перестал быть кандидатом");
                Context.RejectCode = Error.Code;
                Context.RejectMessage = Error.Message;

                return Reject;
            }
        };

        /// <summary>
        /// The summary text is shown as-is in the operation log, and ProcessId comes from Session
        /// just as in ReleaseRegister.
        /// </summary>
        public CRUDAdd<ServerOperationEntity> OperationAdd() => new CRUDAdd<ServerOperationEntity>("Журналируем сборку")
        {
            GetData = (stage) => new ServerOperationEntity()
            {
                ServerId = 1,
                Type = "Release.Build",
                Status = "running",
                ProcessId = (long)Session["ProcessId"],
                Summary = $"{Context.Project.Name} {Context.Version} — сборка бандла (ветка {Context.BuildBranch})"
            },
            GetNextStage = (result) =>
            {
                // Appends the new operation id, so "build_hub_1.2" becomes "build_hub_1.2_57", and
                // the job name takes the same value.
                Context.OperationId = result.Model.Id;
                Context.LogName += $"_{Context.OperationId}";
                Context.JobName = Context.LogName;
                // These arguments are built from the Core in Context at this point. AdaptersApply
                // builds them again once adapter versions replace Core.
                Context.BaseArgs = new[] { Context.JobName, Context.BuildBranch, Context.Version,
                    (string)Context.Core["Sdk"], Context.Project.Name, (string)Context.Core["Eltatix"], (string)Context.Core["Crud"], (string)Context.Core["Ph"], (string)Context.Core["Dynamic"] };

                return OperationLogFile;
            }
        };

        /// <summary>
        /// The log path uses LogName, so this stage depends on OperationAdd having already appended
        /// the operation id.
        /// </summary>
        public CRUDUpdate<ServerOperationEntity> OperationLogFile() => new CRUDUpdate<ServerOperationEntity>("Путь лога в журнал")
        {
            GetData = (stage) => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                .Set(x => x.LogFile, $"/var/lib/sal-agent/operations/{Context.LogName}.log"),
            GetNextStage = (result) => ReleaseSetOperation
        };

        /// <summary>
        /// Links the operation id and the final log name to the release.
        /// </summary>
        public CRUDUpdate<ReleaseEntity> ReleaseSetOperation() => new CRUDUpdate<ReleaseEntity>("Журнал в релиз")
        {
            GetData = (stage) => CRUDPatch.Of<ReleaseEntity>(Context.ReleaseId)
                .Set(x => x.OperationId, (long?)Context.OperationId)
                .Set(x => x.LogName, Context.LogName),
            GetNextStage = (result) => AdaptersPlan
        };

        public TransformDefinition AdaptersPlan() => new TransformDefinition("Какие адаптеры собрать из ветки релиза")
        {
            GetNextStage = () =>
            {
                // Selects adapters that list at least one of Context.CodeRepositories. OrderBy is
                // stable, so "nuget" adapters come first and the rest keep their order.
                Context.AdapterQueue = Context.Adapters
                    .Where(a => ((JToken)a.Repositories).ToObject<string[]>().Any(r => Context.CodeRepositories.Contains(r)))
                    .OrderBy(a => a.Kind == "nuget" ? 0 : 1)
                    .Select(a => a.Name).ToArray();

                return AdapterBuildNext;
            }
        };

        public TransformDefinition AdapterBuildNext() => new TransformDefinition("Следующий адаптер")
        {
            GetNextStage = () =>
            {
                // Takes the head of the queue, and the queue shrinks by one on each pass. An empty
                // queue gives null, which ends the loop.
                Context.CurrentAdapter = Context.AdapterQueue.FirstOrDefault();
                Context.AdapterQueue = Context.AdapterQueue.Skip(1).ToArray();

                return Context.CurrentAdapter == null ? AdaptersApply : AdapterBuild;
            }
        };

        public SubDefinition<HubCommonAdaptersImagesBuildInitObject, HubCommonAdaptersImagesBuildProcessResult> AdapterBuild() => new SubDefinition<HubCommonAdaptersImagesBuildInitObject, HubCommonAdaptersImagesBuildProcessResult>("Собираем адаптер из ветки релиза")
        {
            GetData = (stage) => new HubCommonAdaptersImagesBuildInitObject()
            {
                Image = Context.CurrentAdapter,
                Branch = Context.BuildBranch,
                Version = Context.Version
            },
            GetNextStage = (result) =>
            {
                // Stores the built version under the adapter's name. If the sub-process fails,
                // control goes to OperationFail.
                Context.AdapterVersions[Context.CurrentAdapter] = result.Build.Version;

                return AdapterBuildNext;
            },
            GetNextErrorStage = () => OperationFail
        };

        public TransformDefinition AdaptersApply() => new TransformDefinition("Версии ядра из собранных адаптеров")
        {
            GetNextStage = () =>
            {
                // Replaces Core with the versions found in AdapterVersions under five fixed
                // adapter names.
                Context.Core = new JObject()
                {
                    ["Sdk"] = Context.AdapterVersions["sdk"],
                    ["Eltatix"] = Context.AdapterVersions["eltatix-runtime"],
                    ["Crud"] = Context.AdapterVersions["crud-runtime"],
                    ["Ph"] = Context.AdapterVersions["processhandler-runtime"],
                    ["Dynamic"] = Context.AdapterVersions["dynamic-configurator"]
                };
                // Rebuilds the same argument order as in OperationAdd, so later stages get the
                // freshly built versions.
                Context.BaseArgs = new[] { Context.JobName, Context.BuildBranch, Context.Version,
                    (string)Context.Core["Sdk"], Context.Project.Name, (string)Context.Core["Eltatix"], (string)Context.Core["Crud"], (string)Context.Core["Ph"], (string)Context.Core["Dynamic"] };

                return CloneLayers;
            }
        };
    }
}
