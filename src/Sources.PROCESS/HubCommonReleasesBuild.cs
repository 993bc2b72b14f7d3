/*
 * Drives the opening gates of a release build as a chain of stages, where each success or error
 * handler returns the next stage to run. A candidate release is loaded and claimed for this
 * process. The project, its repositories and adapter images are then resolved, followed by checks
 * for releases in flight, the version, permission audits and auth drafts. State is handed between
 * stages only through Context. A gate failure after the claim goes to Reject, which marks the
 * release rejected, deletes any branches listed in Context.CreatedBranches and ends with the error
 * rebuilt from Context.RejectCode.
 */
using System;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.AdapterImage;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Artifact;
using CRUD.Models.Project;
using CRUD.Models.ProjectRepository;
using CRUD.Models.Release;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using BaseProcess = ELTATIX.Common.Definitions.Process.BaseTypedProcess<ELTATIX.Sources.PROCESS.HubCommonReleasesBuildInitObject, ELTATIX.Sources.PROCESS.HubCommonReleasesBuildContext, ELTATIX.Sources.PROCESS.HubCommonReleasesBuildProcessResult>;

namespace ELTATIX.Sources.PROCESS;

public partial class HubCommonReleasesBuild : BaseProcess
{
	private object BuildEnd(EndData stage)
	{
		// Assembles the process result from Context values gathered by the stages.
		return SuccessResult(new HubCommonReleasesBuildProcessResult
		{
			ReleaseId = Context.ReleaseId,
			Version = Context.Version,
			Package = Context.Package,
			OperationId = Context.OperationId,
			LogName = Context.LogName
		});
	}

	// 1. Кандидат из BD, гейты до любой записи, вход — кандидат; ошибка чтения = отказ, фантом не извлечь.
	private CRUDGetRequest ReleaseGetRequest(CRUDData stage)
	{
		return new CRUDGetRequest
		{
			Id = InitObject.ReleaseId
		};
	}

	/// <summary>
	/// A release that is not a candidate goes straight to Failed rather than Reject, so its status
	/// is left unchanged.
	/// </summary>
	private Func<IStageDefinition> ReleaseGetSuccess(CRUDModelResult<ReleaseEntity> result)
	{
		Context.Release = result.Model;
		Context.ReleaseId = result.Model.Id;
		if (Context.Release.Status != "candidate")
		{
			Error = SALError.Create("ReleaseNotCandidate", $"Релиз #{Context.ReleaseId} ({Context.Release.Version}, {Context.Release.Status}) — не кандидат");
			return Failed;
		}
		Context.ProjectId = Context.Release.ProjectId;
		// A null Tasks value becomes an empty array, so later checks see no tasks rather than
		// null.
		Context.TaskIds = Context.Release.Tasks?.ToObject<long[]>() ?? [];
		Context.Notes = Context.Release.Notes;
		// Strips the suffix only when it is present, so "1.4.0-candidate" gives "1.4.0" and
		// "1.4.0" gives null; a null RequestedVersion reaches the version gate as "no version
		// requested".
		Context.RequestedVersion = Context.Release.Version.EndsWith("-candidate") ? Context.Release.Version[..^"-candidate".Length] : null;
		// The placeholder branch name "candidate" counts as no branch requested.
		Context.RequestedBranch = Context.Release.Branch == "candidate" ? null : Context.Release.Branch;
		return ReleaseProcessSet;
	}

	private Func<IStageDefinition>? ReleaseGetError()
	{
		// Only a missing entity is turned into ReleaseNotFound; any other code returns null, and
		// Error is left as it is.
		if (Error.Code != "EntityNotFound")
		{
			return null;
		}
		Error = SALError.Create("ReleaseNotFound", $"Релиза #{InitObject.ReleaseId} нет");
		return Failed;
	}

	// 1b. Релиз закрепляется за процессом, только пока он ещё кандидат.
	private CRUDUpdateRequest<ReleaseEntity> ReleaseProcessSetRequest(CRUDData stage)
	{
		// The When filter makes the write conditional, so two processes cannot both claim a
		// release that has already left candidate status.
		return CRUDPatch.Of<ReleaseEntity>(Context.ReleaseId)
			.Set(x => x.ProcessId, (long)Session["ProcessId"])
			.When(QB.Filter("And",
				QB.Condition("string", "Status", "Equal", "candidate")));
	}

	private Func<IStageDefinition>? ReleaseProcessSetSuccess(CRUDModelResult<ReleaseEntity> result)
	{
		return ProjectGet;
	}

	private Func<IStageDefinition>? ReleaseProcessSetError()
	{
		// ReleaseProcessSetError treats LimitReached as the conditional patch matching nothing,
		// meaning the status changed after the read.
		if (Error.Code != "LimitReached")
		{
			return null;
		}
		Error = SALError.Create("ReleaseNotCandidate", $"Релиз #{Context.ReleaseId} перестал быть кандидатом");
		return Failed;
	}

	private CRUDGetRequest ProjectGetRequest(CRUDData stage)
	{
		return new CRUDGetRequest
		{
			Id = Context.ProjectId
		};
	}

	private Func<IStageDefinition>? ProjectGetSuccess(CRUDModelResult<ProjectEntity> result)
	{
		Context.Project = result.Model;
		// pkg per проект: `<project>-app`.
		Context.Package = Context.Project.Name + "-app";
		Context.BuildBranch = Context.RequestedBranch;
		return ProjectRepositoriesGet;
	}

	private Func<IStageDefinition>? ProjectGetError()
	{
		// Unlike the release lookup, a missing project goes through Reject, so the claimed release
		// is marked rejected instead of staying a claimed candidate.
		if (Error.Code == "EntityNotFound")
		{
			Error = SALError.Create("ProjectNotFound", $"Проекта #{Context.ProjectId} нет");
			Context.RejectCode = Error.Code;
			Context.RejectMessage = Error.Message;
			return Reject;
		}
		return null;
	}

	private CRUDQueryRequest ProjectRepositoriesGetRequest(CRUDData stage)
	{
		return new CRUDQueryRequest
		{
			Filter = QB.Filter("And",
				QB.Condition("long", "ProjectId", "Equal", Context.ProjectId))
		};
	}

	private Func<IStageDefinition>? ProjectRepositoriesGetSuccess(CRUDPageResult<ProjectRepositoryEntity> result)
	{
		// Project repository links give repository ids, which RepositoriesGet turns into names,
		// which AdaptersGet then matches against each image's Repositories JSON.
		Context.ProjectRepositoryIds = result.Models.Select(x => x.RepositoryId).ToArray();
		return RepositoriesGet;
	}

	private CRUDQueryRequest RepositoriesGetRequest(CRUDData stage)
	{
		return new CRUDQueryRequest
		{
			Filter = QB.Filter("And",
				QB.Condition("long[]", "Id", "In", Context.ProjectRepositoryIds))
		};
	}

	private Func<IStageDefinition>? RepositoriesGetSuccess(CRUDPageResult<AdapterRepositoryEntity> result)
	{
		Context.ProjectRepositoryNames = result.Models.Select(x => x.Name).ToArray();
		return AdaptersGet;
	}

	private CRUDQueryRequest AdaptersGetRequest(CRUDData stage)
	{
		return new CRUDQueryRequest
		{
			Filter = QB.Filter("And",
				QB.Condition("string[]", "Repositories", "JsonWithin", Context.ProjectRepositoryNames))
		};
	}

	private Func<IStageDefinition>? AdaptersGetSuccess(CRUDPageResult<AdapterImageEntity> result)
	{
		Context.Adapters = result.Models;
		Context.CodeRepositories = [];
		// Адаптер без CurrentVersion остался бы null в core; ошибка вместо фантома.
		string[] missing = [.. Context.Adapters.Where(a => string.IsNullOrWhiteSpace(a.CurrentVersion)).Select(a => a.Name)];
		// Blank versions are rejected only when the release has no task ids; with tasks present
		// they pass, and null versions are stored below.
		if (missing.Length != 0 && (Context.TaskIds == null || !Context.TaskIds.Any()))
		{
			Error = SALError.Create("AdapterVersionMissing", "Нет текущей версии у адаптеров: " + string.Join(", ", missing) + " — заполните в Servers → Code → Images");
			Context.RejectCode = Error.Code;
			Context.RejectMessage = Error.Message;
			return Reject;
		}
		Context.AdapterVersions = new JObject();
		Context.AdapterRefs = new JObject();
		foreach (AdapterImageEntity adapter in Context.Adapters)
		{
			Context.AdapterVersions[adapter.Name] = adapter.CurrentVersion; // ← Images tab: current image tag
		}
		// JObject returns null for an absent key, so a project without one of these adapters gets
		// a null entry in Core instead of an exception.
		Context.Core = new JObject
		{
			["Sdk"] = Context.AdapterVersions["sdk"],
			["Eltatix"] = Context.AdapterVersions["eltatix-runtime"],
			["Crud"] = Context.AdapterVersions["crud-runtime"],
			["Ph"] = Context.AdapterVersions["processhandler-runtime"],
			["Dynamic"] = Context.AdapterVersions["dynamic-configurator"]
		};
		return ReleaseInFlightGet;
	}

	// Отказ: релиз переводится в rejected, пока он candidate или conflict.
	private CRUDUpdateRequest<ReleaseEntity> RejectRequest(CRUDData stage)
	{
		// Only a candidate or conflict release is rejected; Failure is stored as "code: message",
		// e.g. "ProjectNotFound: …".
		return CRUDPatch.Of<ReleaseEntity>(Context.ReleaseId)
			.Set(x => x.Status, "rejected")
			.Set(x => x.Failure, Context.RejectCode + ": " + Context.RejectMessage)
			.When(QB.Filter("And",
				QB.Condition("string[]", "Status", "In", new[] { "candidate", "conflict" })));
	}

	private Func<IStageDefinition>? RejectSuccess(CRUDModelResult<ReleaseEntity> result)
	{
		return RejectBranches;
	}

	private Func<IStageDefinition>? RejectError()
	{
		// LimitReached means the status guard matched nothing; cleanup still runs so that branches
		// created by this run are removed.
		if (Error.Code != "LimitReached")
		{
			return null;
		}
		return RejectBranches;
	}

	private Func<IStageDefinition> RejectBranchesCheck()
	{
		// Skips the subprocess when no branches were recorded.
		return Context.CreatedBranches.Count > 0 ? BranchesDelete : RejectEnd;
	}

	private HubCommonReleasesBranchesDeleteInitObject BranchesDeleteRequest(SubData stage)
	{
		// Each CreatedBranches entry holds its name under "Layer" for both kinds; "Kind" splits
		// them into layer branches and code-repository branches on BuildBranch.
		return new HubCommonReleasesBranchesDeleteInitObject
		{
			ProjectId = Context.ProjectId,
			Name = Context.BuildBranch,
			Layers = Context.CreatedBranches.Where(b => (string?)b["Kind"] == "layer").Select(b => (string)b["Layer"]!).ToArray(),
			CodeRepositories = Context.CreatedBranches.Where(b => (string?)b["Kind"] == "code").Select(b => (string)b["Layer"]!).ToArray()
		};
	}

	private Func<IStageDefinition>? BranchesDeleteSuccess(HubCommonReleasesBranchesDeleteProcessResult result)
	{
		return RejectEnd;
	}

	private Func<IStageDefinition> RejectEndError()
	{
		// Rebuilds Error from the saved code and message, because the Reject stages may have
		// replaced Error; a code missing from this list throws instead of failing quietly.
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
				throw new InvalidOperationException("Отказ сборки кодом вне каталога: " + Context.RejectCode + " — " + Context.RejectMessage);
		}
		return Failed;
	}

	private CRUDQueryFirstRequest ReleaseInFlightGetRequest(CRUDData stage)
	{
		// Any release in one of these active states blocks a new build; the null check in the
		// success handler covers the no-match case.
		return new CRUDQueryFirstRequest
		{
			Filter = QB.Filter("And",
				QB.Condition("long", "ProjectId", "Equal", Context.ProjectId),
				QB.Condition("string[]", "Status", "In", new[] { "conflict", "building", "built", "testing", "approved" })),
			Default = true
		};
	}

	private Func<IStageDefinition> ReleaseInFlightGetSuccess(CRUDModelResult<ReleaseEntity> result)
	{
		ReleaseEntity inflight = result.Model;
		if (inflight != null)
		{
			Error = SALError.Create("ReleaseInFlight", $"В полёте релиз {inflight.Version} ({inflight.Status}) — дождитесь released/failed или снимите его (retired)");
			Context.RejectCode = Error.Code;
			Context.RejectMessage = Error.Message;
			return Reject;
		}
		return ReleasesGet;
	}

	private CRUDQueryRequest ReleasesGetRequest(CRUDData stage)
	{
		return new CRUDQueryRequest
		{
			Filter = QB.Filter("And",
				QB.Condition("long", "ProjectId", "Equal", Context.ProjectId),
				QB.Condition("string[]", "Status", "In", new[] { "released", "merged" }))
		};
	}

	// Гейт версии: запрошенная версия должна быть выше последней успешной.
	private Func<IStageDefinition>? ReleasesGetSuccess(CRUDPageResult<ReleaseEntity> result)
	{
		// Picks the highest released or merged version by numeric comparison, so 1.10.0 beats
		// 1.9.0.
		ReleaseEntity last = result.Models.OrderByDescending(r => Version.Parse(r.Version)).FirstOrDefault();
		Context.LastVersion = last?.Version;
		if (Context.RequestedVersion != null)
		{
			// A two-part value such as "1.4" parses but has Build = -1, so three parts are
			// required.
			if (!Version.TryParse(Context.RequestedVersion, out Version requested) || requested.Build < 0)
			{
				Error = SALError.Create("VersionInvalid", $"Версия «{Context.RequestedVersion}» — не номер вида 1.4.0");
				Context.RejectCode = Error.Code;
				Context.RejectMessage = Error.Message;
				return Reject;
			}
			// An equal version is rejected too, e.g. requesting 1.4.0 after 1.4.0.
			if (last != null && requested <= Version.Parse(last.Version))
			{
				Error = SALError.Create("ReleaseVersionGate", $"Версия {Context.RequestedVersion} не выше последней успешной {last.Version}");
				Context.RejectCode = Error.Code;
				Context.RejectMessage = Error.Message;
				return Reject;
			}
		}
		else if (last == null)
		{
			// This point is reached only when no version was requested and the project has no
			// successful release, so there is nothing to continue from.
			Error = SALError.Create("VersionRequired", "У проекта нет успешного релиза — первую версию задайте вручную");
			Context.RejectCode = Error.Code;
			Context.RejectMessage = Error.Message;
			return Reject;
		}
		Context.PrevVersion = last?.Version;
		// Maps each layer name of the last successful release to its commit, e.g. {"core":
		// "<commit>"}; this stays empty for a first release.
		Context.PrevCommits = new JObject();
		if (last?.Layers?.Count > 0)
		{
			foreach (JToken l in last.Layers)
			{
				Context.PrevCommits[(string)l["Name"]!] = l["Commit"];
			}
		}
		return PermissionsAudit;
	}

	private Func<IStageDefinition>? PermissionsAuditSuccess()
	{
		// Reads the two lists from the PermissionsAudit stage result; the message shows the counts
		// and at most ten ids from each list.
		string[] unbound = [.. ((JArray)Result["Unbound"]!).Select(x => (string)x["StrId"]!)];
		string[] unrolled = [.. ((JArray)Result["Unrolled"]!).Select(x => (string)x["StrId"]!)];
		if (unbound.Length != 0 || unrolled.Length != 0)
		{
			Error = SALError.Create("PermissionsAuditGate", $"Права не готовы к релизу: без каталога — {unbound.Length} ({string.Join(", ", unbound.Take(10))}); без роли — {unrolled.Length} ({string.Join(", ", unrolled.Take(10))}). Привяжите в Hub → Auth → Permissions, Seed, Commit");
			Context.RejectCode = Error.Code;
			Context.RejectMessage = Error.Message;
			return Reject;
		}
		return AuthDraftsGet;
	}

	private Func<IStageDefinition>? AuthDraftsGetSuccess(CRUDPageResult<ArtifactEntity> result)
	{
		// Any artifact returned counts as an uncommitted draft and blocks the build; each one is
		// listed as "AUTH/category/id".
		string[] drafts = [.. result.Models.Select(model => "AUTH/" + model.Category + "/" + model.Id)];
		if (drafts.Length != 0)
		{
			Error = SALError.Create("PermissionsDraftsGate", "Незакоммиченные права: " + string.Join(", ", drafts) + " — Commit перед сборкой");
			Context.RejectCode = Error.Code;
			Context.RejectMessage = Error.Message;
			return Reject;
		}
		return ProjectLayersGet;
	}

	private CRUDQueryRequest ProjectLayersGetRequest(CRUDData stage)
	{
		// Loads every layer linked to the project for the stages that follow.
		return new CRUDQueryRequest
		{
			Filter = QB.Filter("And",
				QB.Condition("long", "ProjectId", "Equal", Context.ProjectId))
		};
	}
}
