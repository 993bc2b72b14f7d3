/*
 * Drives a release candidate through the build pipeline as a chain of stages. Each stage returns
 * the next one from GetNextStage and passes what it learned to later stages through Context. The
 * happy path is Start, ReleaseGet, ReleaseProcessSet, ProjectGet, ProjectRepositoriesGet,
 * RepositoriesGet, AdaptersGet and then ReleaseInFlightGet. A missing or non-candidate release
 * ends at Failed. A missing project or unversioned adapters go through Reject, which marks the
 * release rejected and then removes any branches listed in Context.CreatedBranches before
 * RejectEnd. The stage order matters, because each stage reads Context fields filled by the ones
 * before it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using SAL.Schema;
using System.Linq.Expressions;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using CRUD.Models.Server; using SAL.Abstractions; using SAL.Schema; using SAL.Schema.Filters; using ELTATIX.Common.Definitions; using ELTATIX.Common.Definitions.Process; using ELTATIX.Common.Definitions.Stages.Definitions; using System.ComponentModel.DataAnnotations; using CRUD.Models.Release;
using ELTATIX.Script.Helpers;
using SAL.Abstractions;
using SAL.Schema;
using System;
using System.Linq;
using CRUD.Models.Project;
using CRUD.Models.ProjectRepository;
using CRUD.Models.AdapterImage;
using CRUD.Models.AdapterRepository;

namespace ELTATIX.Sources.PROCESS
{
    [ELTATIX.Common.Definitions.Process.ProcessAttribute("Hub.Common.Releases.Build")]
    public partial class HubCommonReleasesBuild : ELTATIX.Common.Definitions.Process.BaseTypedProcess<HubCommonReleasesBuildInitObject, HubCommonReleasesBuildContext, HubCommonReleasesBuildProcessResult>, ELTATIX.Common.Definitions.Process.IProcessScript
    {
        public HubCommonReleasesBuild(JToken initObject, JObject session)
        : base(initObject, session)
        {
        }

        /// <summary>
        /// Layer this process declares itself in; a constant, independent of the init object and
        /// session.
        /// </summary>
        public override string Layer => "platform";

        // Старт
        public StartDefinition Start() => new("Start")
        {
            GetNextStage = () => ReleaseGet
        };

        // Ошибка
        public EndDefinition Failed() => new("Failed")
        {
            GetData = (_) => FailedResult(Error)
        };

        // Конец
        public EndDefinition Success() => new("Success")
        {
            GetData = (_) => Result
        };

        // Получаем кандидата и выходим, если статус не candidate
        public CRUDGet<ReleaseEntity> ReleaseGet() => new("Кандидат релиза")
        {
            GetData = (_) => new CRUDGetRequest
            {
                Id = InitObject.ReleaseId
            },
            GetNextStage = (result) => {
                // The loaded release is kept whole in Context, since this stage reads its project,
                // tasks, notes, version and branch from it.
                Context.Release = result.Model;
                Context.ReleaseId = result.Model.Id;
                // Only a release in status candidate may be built; any other status, e.g.
                // rejected, goes straight to Failed with version and status in the message, and
                // the record is not changed.
                if (Context.Release.Status != "candidate"){
                    Error = SALError.Create("ReleaseNotCandidate", $"Релиз #{Context.ReleaseId} ({Context.Release.Version}, {Context.Release.Status}) — не кандидат");
                    return Failed;
                }
                Context.ProjectId = Context.Release.ProjectId;
                // A null Tasks value becomes an empty array, so TaskIds is never null; AdaptersGet
                // uses its length to decide whether unversioned adapters are fatal.
                Context.TaskIds = Context.Release.Tasks?.ToObject<long[]>() ?? [];
                Context.Notes = Context.Release.Notes;
                // Версия и ветка, запрошенные пользователем (переименование и/или ветка однократной сборки)
                Context.RequestedVersion = Context.Release.Version.EndsWith("-candidate") ? Context.Release.Version.Substring(0, Context.Release.Version.Length - "-candidate".Length) : null;
                // The branch name candidate means no specific branch was requested, e.g. Version
                // 2.1-candidate gives RequestedVersion 2.1, and Branch candidate gives
                // RequestedBranch null.
                Context.RequestedBranch = Context.Release.Branch == "candidate" ? null : Context.Release.Branch;
                return ReleaseProcessSet;
            },
            GetNextErrorStage = () => {
                // Only EntityNotFound is remapped to ReleaseNotFound and routed to Failed; any
                // other error code returns null and the error is left as it is.
                if (Error.Code != "EntityNotFound") return null;
                Error = SALError.Create("ReleaseNotFound", $"Релиза #{InitObject.ReleaseId} нет");
                return Failed;
            }
        };

        // Привязываем процесс, атомарно — только если всё ещё кандидат
        // (правка null-поля, гонок не создаёт)
        public CRUDUpdate<ReleaseEntity> ReleaseProcessSet() => new("Процесс сборки в кандидата")
        {
            GetData = (_) => CRUDPatch.Of<ReleaseEntity>(Context.ReleaseId)
                .Set(x => x.ProcessId, (long)Session["ProcessId"])
                .When(QB.Filter("And",
                    QB.Condition("string", "Status", "Equal", "candidate"))),
            GetNextStage = (result) => ProjectGet,
            GetNextErrorStage = () => {
                // The patch carries a Status equals candidate condition, and a LimitReached error
                // is read as that condition failing, i.e. the status changed after ReleaseGet; it
                // is reported as ReleaseNotCandidate and ends in Failed.
                if (Error.Code != "LimitReached") return null;
                Error = SALError.Create("ReleaseNotCandidate", $"Релиз #{Context.ReleaseId} перестал быть кандидатом");
                return Failed;
            }
        };

        // Получаем проект - отклоняем кандидата, если проекта не существует
        public CRUDGet<ProjectEntity> ProjectGet() => new("Получаем проект")
        {
            GetData = (_) => new CRUDGetRequest
            {
                Id = Context.ProjectId
            },
            GetNextStage = (result) => {
              // Package name is derived from the project name, e.g. project shop gives shop-app.
              Context.Project = result.Model;
              Context.Package = $"{Context.Project.Name}-app";
              // The build branch starts as the requested branch, so it stays null unless the
              // release named a branch other than candidate.
              Context.BuildBranch = Context.RequestedBranch;
              return ProjectRepositoriesGet;
            },
            GetNextErrorStage = () => {
                // At this point the release is already attached to this process, so a missing
                // project rejects the release through Reject instead of only failing; code and
                // message are copied to Context for the Failure text.
                if (Error.Code == "EntityNotFound") {
                    Error = SALError.Create("ProjectNotFound", $"Проекта #{Context.ProjectId} нет");
                    Context.RejectCode = Error.Code;
                    Context.RejectMessage = Error.Message;
                    return Reject;
                }
                return null;
            }
        };

        // Получаем коды проекта из связи ProjectRepository
        public CRUDQuery<ProjectRepositoryEntity> ProjectRepositoriesGet() => new("Получаем код проекта")
        {
            GetData = (_) => new CRUDQueryRequest
            {
                Filter = QB.Filter("And", QB.Condition("long", "ProjectId", "Equal", Context.ProjectId)),
            },
            GetNextStage = (result) => {
              // Only repository ids are kept; an empty query result gives an empty array, which is
              // passed as it is to the In filter of RepositoriesGet.
              Context.ProjectRepositoryIds = result.Models.Select(x => x.RepositoryId).ToArray();
              return RepositoriesGet;

            }
        };

        // Получаем репозитории проекта (имена для сверки образов)
        public CRUDQuery<AdapterRepositoryEntity> RepositoriesGet() => new("Получаем репозитории проекта")
        {
            GetData = (_) => new CRUDQueryRequest
            {
                Filter = QB.Filter("And", QB.Condition("long[]", "Id", "In", Context.ProjectRepositoryIds))
            },
            GetNextStage = (result) => {
              // Names, not ids, are collected because AdaptersGet matches them against each
              // adapter's Repositories JSON list.
              Context.ProjectRepositoryNames = result.Models.Select(x => x.Name).ToArray();
              return AdaptersGet;
            }
        };

        // Получаем адаптеры образов (код контейнеров)
        public CRUDQuery<AdapterImageEntity> AdaptersGet() => new("Текущие версии адаптеров")
        {
            GetData = (_) => new CRUDQueryRequest
            {
                Filter = QB.Filter("And", QB.Condition("string[]", "Repositories", "JsonWithin", Context.ProjectRepositoryNames))
            },
            GetNextStage = (result) => {
                Context.Adapters = result.Models;
                Context.CodeRepositories = [];
                // Adapters whose CurrentVersion is null, empty or whitespace count as unbuilt.
                var unbuilt = Context.Adapters.Where(a => string.IsNullOrWhiteSpace(a.CurrentVersion)).Select(a => a.Name).ToArray();
                // Адаптер без версии: сборка без задач прерывается, сборка с задачами идёт дальше
                if (unbuilt.Length > 0 && (Context.TaskIds is not { Length: > 0 })) {
                    // The release is rejected only when there are no task ids; if tasks are
                    // present the build continues, and these adapters have their null or blank
                    // CurrentVersion stored in the map below.
                    Error = SALError.Create("AdapterVersionMissing", $"Нет текущей версии у адаптеров: {string.Join(", ", unbuilt)} — заполните в Servers → Code → Images");
                    Context.RejectCode = Error.Code;
                    Context.RejectMessage = Error.Message;
                    return Reject;
                }
                Context.AdapterVersions = new JObject();
                Context.AdapterRefs = new JObject();
                foreach (var adapter in Context.Adapters) {
                    // Versions are keyed by adapter name, so if two adapters share a name, the
                    // later one's version is the one kept.
                    Context.AdapterVersions[adapter.Name] = adapter.CurrentVersion;
                }
                // Core maps five fixed adapter names to short keys, e.g. the sdk version lands
                // under Sdk and the eltatix-runtime version under Eltatix.
                Context.Core = new JObject { ["Sdk"] = Context.AdapterVersions["sdk"], ["Eltatix"] = Context.AdapterVersions["eltatix-runtime"], ["Crud"] = Context.AdapterVersions["crud-runtime"], ["Ph"] = Context.AdapterVersions["processhandler-runtime"], ["Dynamic"] = Context.AdapterVersions["dynamic-configurator"] };
                return ReleaseInFlightGet;
            }
        };

        // Отклоняем текущую попытку
        public CRUDUpdate<ReleaseEntity> Reject() => new("Отклоняем кандидата")
        {
            GetData = (_) => CRUDPatch.Of<ReleaseEntity>(Context.ReleaseId)
                .Set(x => x.Status, "rejected")
                .Set(x => x.Failure, $"{Context.RejectCode}: {Context.RejectMessage}")
                .When(QB.Filter("And",
                    QB.Condition("string[]", "Status", "In", new[] { "candidate", "conflict" }))),
            GetNextStage = (result) => RejectBranches,
            GetNextErrorStage = () => Error.Code == "LimitReached" ? RejectBranches : null
        };

        // Удаляем ветки, созданные попыткой (целостность: rejected-кандидат без веток)
        public TransformDefinition RejectBranches() => new("Ветки попытки")
        {
            GetNextStage = () => ((JContainer)Context.CreatedBranches).Count > 0 ? BranchesDelete : RejectEnd
        };

        /// <summary>
        /// Reached from RejectBranches only when CreatedBranches is non-empty; it runs the
        /// branch-deletion subprocess with the request built by BranchesDeleteRequest and, on
        /// completion, moves to RejectEnd without inspecting the result.
        /// </summary>
        public SubDefinition<HubCommonReleasesBranchesDeleteInitObject, HubCommonReleasesBranchesDeleteProcessResult> BranchesDelete() => new("Удаляем ветки попытки")
        {
            GetData = BranchesDeleteRequest,
            GetNextStage = (result) => () => RejectEnd()
        };

    }

}
