/*
 * Builds the chain of stages that checks whether a project's release may be built. Each method
 * returns a stage object: its GetData lambda builds the query or command, and its GetNextStage
 * lambda reads the result and returns the next stage. The gates run in order: no release in
 * flight, version above the last success, a clean permissions audit, no uncommitted AUTH drafts,
 * then the layer links and the layers. After that the chain goes to TasksGet or VersionResolve. A
 * failed gate sets Error, copies its code and message into Context.RejectCode and
 * Context.RejectMessage, and returns Reject. RejectEnd later reads those two fields back.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Сборка релиза.
    /// </summary>
    public partial class HubCommonReleasesBuild : BaseTypedProcess<HubCommonReleasesBuildInitObject, HubCommonReleasesBuildContext, HubCommonReleasesBuildProcessResult>
    {
		/// <summary>
        /// Отказ. :
        /// - Error: ProjectNotFound.
        /// - Error: VersionInvalid.
        /// - Error: VersionRequired.
        /// - Error: AdapterVersionMissing.
        /// - Error: ReleaseInFlight.
        /// - Error: ReleaseVersionGate.
        /// - Error: ReleaseNotCandidate.
        /// - Error: ReleaseBranchMissing.
        /// - Error: PermissionsAuditGate.
        /// - Error: PermissionsDraftsGate.
        /// - Error: ReleaseTasksUnknown.
        /// - Error: ReleaseTasksNotReady.
        /// - Error: ReleaseTasksMixed.
        /// - Error: PermissionsBundleGate.
        /// - Error: ReleaseLayerBoundary.
        /// - Error: ProjectHasNoLayers.
        /// - Error: BranchNameInvalid.
        /// - Error: BranchBaseInvalid.
        /// - Error: MergeBranchesInvalid.
        /// - Error: RepositoryNotFound.
        /// - Error: MergeGate.
        /// - Error: MergeConflict.
        /// - Error: ReleaseConflictAborted.
		/// </summary>
		public TransformDefinition RejectEnd() 
		{
			// Final failure stage. It rebuilds Error from the code and message that a gate stored
			// in Context, so the error keeps its original code.
			var stage = new TransformDefinition("Отказ");
            
			stage.GetNextStage = () => 
			{
                // Each catalogued code maps to an error with the same code and the stored message.
                // The list must match the codes the gates write into Context.RejectCode.
                switch (Context.RejectCode)
                {
                    case "ProjectNotFound":
                        Error = SALError.Create("ProjectNotFound", Context.RejectMessage);
                        break;
                    case "VersionInvalid":
                        Error = SALError.Create("VersionInvalid", Context.RejectMessage);
                        break;
                    case "VersionRequired":
                        Error = SALError.Create("VersionRequired", Context.RejectMessage);
                        break;
                    case "AdapterVersionMissing":
                        Error = SALError.Create("AdapterVersionMissing", Context.RejectMessage);
                        break;
                    case "ReleaseInFlight":
                        Error = SALError.Create("ReleaseInFlight", Context.RejectMessage);
                        break;
                    case "ReleaseVersionGate":
                        Error = SALError.Create("ReleaseVersionGate", Context.RejectMessage);
                        break;
                    case "ReleaseNotCandidate":
                        Error = SALError.Create("ReleaseNotCandidate", Context.RejectMessage);
                        break;
                    case "ReleaseBranchMissing":
                        Error = SALError.Create("ReleaseBranchMissing", Context.RejectMessage);
                        break;
                    case "PermissionsAuditGate":
                        Error = SALError.Create("PermissionsAuditGate", Context.RejectMessage);
                        break;
                    case "PermissionsDraftsGate":
                        Error = SALError.Create("PermissionsDraftsGate", Context.RejectMessage);
                        break;
                    case "ReleaseTasksUnknown":
                        Error = SALError.Create("ReleaseTasksUnknown", Context.RejectMessage);
                        break;
                    case "ReleaseTasksNotReady":
                        Error = SALError.Create("ReleaseTasksNotReady", Context.RejectMessage);
                        break;
                    case "ReleaseTasksMixed":
                        Error = SALError.Create("ReleaseTasksMixed", Context.RejectMessage);
                        break;
                    case "PermissionsBundleGate":
                        Error = SALError.Create("PermissionsBundleGate", Context.RejectMessage);
                        break;
                    case "ReleaseLayerBoundary":
                        Error = SALError.Create("ReleaseLayerBoundary", Context.RejectMessage);
                        break;
                    case "ProjectHasNoLayers":
                        Error = SALError.Create("ProjectHasNoLayers", Context.RejectMessage);
                        break;
                    case "BranchNameInvalid":
                        Error = SALError.Create("BranchNameInvalid", Context.RejectMessage);
                        break;
                    case "BranchBaseInvalid":
                        Error = SALError.Create("BranchBaseInvalid", Context.RejectMessage);
                        break;
                    case "MergeBranchesInvalid":
                        Error = SALError.Create("MergeBranchesInvalid", Context.RejectMessage);
                        break;
                    case "RepositoryNotFound":
                        Error = SALError.Create("RepositoryNotFound", Context.RejectMessage);
                        break;
                    case "MergeGate":
                        Error = SALError.Create("MergeGate", Context.RejectMessage);
                        break;
                    case "MergeConflict":
                        Error = SALError.Create("MergeConflict", Context.RejectMessage);
                        break;
                    case "ReleaseConflictAborted":
                        Error = SALError.Create("ReleaseConflictAborted", Context.RejectMessage);
                        break;
                    default:
                        // An unknown code does not yield a failed result. It throws instead, and
                        // the exception text carries both the code and the message.
                        throw new System.InvalidOperationException("Отказ сборки кодом вне каталога: " + Context.RejectCode + " — " + Context.RejectMessage);
                }

                // Failed is returned only after Error is set, so the process ends with a specific
                // error code.
                return Failed;
			};
            
			return stage;
        }

		/// <summary>
        /// В полёте релиз? :
        /// - Error: ReleaseInFlight.
		/// </summary>
		public CRUDQueryFirst<CRUD.Models.Release.ReleaseEntity> ReleaseInFlightGet() 
		{
			var stage = new CRUDQueryFirst<CRUD.Models.Release.ReleaseEntity>("Гейт: релиз в полёте");
            
			// Looks for any release of this project whose status is conflict, building, built,
			// testing or approved. A null Model in the next step means no such release exists.
			stage.GetData = stage => new CRUD.Core.Contract.CRUDQueryFirstRequest
			{
                Filter = QB.Filter("And", QB.Condition("long", "ProjectId", "Equal", Context.ProjectId), QB.Condition("string[]", "Status", "In", new[] { "conflict", "building", "built", "testing", "approved" })),
                Default = true
			};
            
			stage.GetNextStage = result => 
			{
                var entity = result.Model; 
                // A single match is enough to block the build. The message names that release's
                // version and status.
                if (entity != null) 
                {
                    Error = SALError.Create("ReleaseInFlight", 
                        $"В полёте релиз {entity.Version} ({entity.Status}) — дождитесь released/failed или снимите его (retired)");
                    // Each gate copies code and message into Context before returning Reject,
                    // because RejectEnd rebuilds the error from these two fields.
                    Context.RejectCode = Error.Code;
                    Context.RejectMessage = Error.Message;
                    return Reject;
                }
            
                return ReleasesGet;
			};
            
			return stage;
        }

		/// <summary>
        /// Версия и база отсчёта. :
        /// - Error: VersionInvalid.
        /// - Error: ReleaseVersionGate.
        /// - Error: VersionRequired.
		/// </summary>
		public CRUDQuery<CRUD.Models.Release.ReleaseEntity> ReleasesGet() 
		{
			var stage = new CRUDQuery<CRUD.Models.Release.ReleaseEntity>("Гейт: версия выше успешных");
            
			// Loads every release of the project that ended as released or merged. These are the
			// successful releases that the version gate compares against.
			stage.GetData = stage => new CRUD.Core.Contract.CRUDQueryRequest
			{
                Filter = QB.Filter("And", QB.Condition("long", "ProjectId", "Equal", Context.ProjectId), QB.Condition("string[]", "Status", "In", new[] { "released", "merged" }))
			};
            
			stage.GetNextStage = result => 
			{
                // Ordering uses parsed System.Version values, not strings, so 1.10.0 ranks above
                // 1.9.0. An empty list leaves last null, and LastVersion is then null too.
                var last = result.Models.OrderByDescending(r => System.Version.Parse(r.Version)).FirstOrDefault();
                Context.LastVersion = last?.Version;

                // A requested version is checked against the last success. Without one, a previous
                // successful release must exist.
                if (Context.RequestedVersion != null)
                {
                    if (!System.Version.TryParse(Context.RequestedVersion, out var requested) || requested.Build < 0)
                    {
                        Error = SALError.Create("VersionInvalid", $"Версия «{Context.RequestedVersion}» — не номер вида 1.4.0");
                        Context.RejectCode = Error.Code;
                        Context.RejectMessage = Error.Message;
                        return Reject;
                    }

                    // The requested version must be strictly greater. With a last success of
                    // 1.4.0, a request for 1.4.0 is rejected and 1.4.1 passes. With no prior
                    // success, any valid version passes.
                    if (last != null && requested <= System.Version.Parse(last.Version))
                    {
                        Error = SALError.Create("ReleaseVersionGate", $"Версия {Context.RequestedVersion} не выше последней успешной {last.Version}");
                        Context.RejectCode = Error.Code;
                        Context.RejectMessage = Error.Message;
                        return Reject;
                    }
                }
                else if (last == null)
                {
                    Error = SALError.Create("VersionRequired", "У проекта нет успешного релиза — первую версию задайте вручную");
                    Context.RejectCode = Error.Code;
                    Context.RejectMessage = Error.Message;
                    return Reject;
                }

                // PrevVersion stays null for a project with no successful release.
                Context.PrevVersion = last?.Version;
                // PrevCommits maps each layer name to its commit in the last successful release.
                // It stays an empty object when there is no such release or it has no layer rows.
                // A repeated layer name keeps the commit from the later row.
                Context.PrevCommits = new JObject();
                if (last != null && last.Layers is { Count: > 0 })
                    foreach (var layerRow in last.Layers)
                        Context.PrevCommits[(string) layerRow["Name"]] = layerRow["Commit"];

                return PermissionsAudit;
			};
            
			return stage;
        }

		/// <summary>
        /// Аудит прав — гейт готовности прав. :
        /// - Error: PermissionsAuditGate.
		/// </summary>
		public CommandDefinition PermissionsAudit() 
		{
			// Runs the Auth.Permission.Audit command with an empty payload. Its result must
			// contain Unbound and Unrolled arrays of objects that carry StrId.
			var stage = new CommandDefinition("Гейт: аудит прав", "Auth.Permission.Audit");
            
			stage.GetData = stage => new 
			{
			};
			
			stage.GetNextStage = () => 
			{
                // Collects the StrId of each permission lacking a catalogue binding and of each
                // permission lacking a role.
                var unbound = ((JArray) Result["Unbound"]).Select(x => (string) x["StrId"]).ToArray();
                var unrolled = ((JArray) Result["Unrolled"]).Select(x => (string) x["StrId"]).ToArray();
                // Either list being non-empty blocks the release. The message gives both full
                // counts but lists at most the first 10 ids of each.
                if (unbound.Length > 0 || unrolled.Length > 0)
                {
                    Error = SALError.Create("PermissionsAuditGate",
                        $"Права не готовы к релизу: без каталога — {unbound.Length} ({string.Join(", ", unbound.Take(10))}); без роли — {unrolled.Length} ({string.Join(", ", unrolled.Take(10))}). " +
                        "Привяжите в Hub → Auth → Permissions, Seed, Commit");
                    Context.RejectCode = Error.Code;
                    Context.RejectMessage = Error.Message;
                    return Reject;
                }

                return AuthDraftsGet;
			};
            
			return stage;
        }

		/// <summary>
        /// Проект AUTH в драфтах? :
        /// - Error: PermissionsDraftsGate.
		/// </summary>
		public CRUDQuery<CRUD.Models.Artifact.ArtifactEntity> AuthDraftsGet() 
		{
			var stage = new CRUDQuery<CRUD.Models.Artifact.ArtifactEntity>("Гейт: драфты прав");
            
			// Finds artifacts of project AUTH whose Origin is draft, meaning permission changes
			// that are not yet committed.
			stage.GetData = stage => new CRUD.Core.Contract.CRUDQueryRequest
			{
                Filter = QB.Filter("And", QB.Condition("string", "Project", "Equal", "AUTH"), QB.Condition("string", "Origin", "Equal", "draft"))
			};
            
			stage.GetNextStage = result => 
			{
                // Each draft is shown as AUTH/category/id. Unlike the audit gate, all of them are
                // listed with no cap.
                var drafts = result.Models.Select(model => "AUTH/" + model.Category + "/" + model.Id).ToArray();
                if (drafts.Length > 0)
                {
                    Error = SALError.Create("PermissionsDraftsGate",
                        $"Незакоммиченные права: {string.Join(", ", drafts)} — Commit перед сборкой");
                    Context.RejectCode = Error.Code;
                    Context.RejectMessage = Error.Message;
                    return Reject;
                }

                return ProjectLayersGet;
			};
            
			return stage;
        }

		/// <summary>
        /// Получаем связи слоёв.
		/// </summary>
		public CRUDQuery<CRUD.Models.ProjectLayer.ProjectLayerEntity> ProjectLayersGet() 
		{
			var stage = new CRUDQuery<CRUD.Models.ProjectLayer.ProjectLayerEntity>("Получаем связи слоёв");
            
			stage.GetData = stage => new CRUD.Core.Contract.CRUDQueryRequest
			{
                Filter = QB.Filter("And", QB.Condition("long", "ProjectId", "Equal", Context.ProjectId))
			};
            
			stage.GetNextStage = result => 
			{
                // Keeps only the layer ids linked to the project. LayersGet filters on this array.
                Context.LayerIds = result.Models.Select(x => x.LayerId).ToArray();
            
                return LayersGet;	
            };
            
			return stage;
        }

		/// <summary>
        /// Получаем слои бандла. :
        /// - Error: ReleaseBranchMissing.
		/// </summary>
		public CRUDQuery<CRUD.Models.Layer.LayerEntity> LayersGet() 
		{
			var stage = new CRUDQuery<CRUD.Models.Layer.LayerEntity>("Получаем слои бандла");
            
			// Narrows the linked layers to those whose Kind is not dynamic and whose Repo is not
			// empty, so only repository-backed layers enter the bundle.
			stage.GetData = stage => new CRUD.Core.Contract.CRUDQueryRequest
			{
                Filter = QB.Filter("And", QB.Condition("long[]", "Id", "In", Context.LayerIds), QB.Condition("string", "Kind", "NotEqual", "dynamic"), QB.Condition("string", "Repo", "NotEqual", ""))
			};
            
			stage.GetNextStage = result => 
			{
                // Context.Layers holds the filtered layer entities for the later stages.
                Context.Layers = result.Models;

                // A build with task ids goes to TasksGet. Without tasks, it must name a ready
                // branch.
                if (Context.TaskIds is { Length: > 0 })
                    return TasksGet;

                // An empty or whitespace-only branch counts as missing.
                if (string.IsNullOrWhiteSpace(Context.RequestedBranch))
                {
                    Error = SALError.Create("ReleaseBranchMissing", "Релиз без задач собирается из готовой ветки — ветка не указана");
                    Context.RejectCode = Error.Code;
                    Context.RejectMessage = Error.Message;
                    return Reject;
                }

                // Only a task-less build with a named branch reaches VersionResolve from this
                // stage.
                return VersionResolve;
			};
            
			return stage;
        }

	}
}
