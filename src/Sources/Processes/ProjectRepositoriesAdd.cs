/*
 * Links a repository to a project as a chain of stages: it loads the project, checks that no link
 * between the two ids exists yet, loads the repository, then adds a new link entity. Each stage
 * names the next one through GetNextStage, and the end stages read the Error or Context that
 * earlier stages set. Not-found errors from the two lookups, and an existing link, become named
 * error codes and route to Failed. Success returns the created link.
 */
using CRUD.Core.Contract;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Project;
using CRUD.Models.ProjectRepository;
using System.ComponentModel;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS {
	/// <summary>
	/// Подключение репозитория к проекту.
	/// Если связь уже есть, процесс не создаёт дубликат, а отвечает ошибкой.
	/// В контексте — новая связь и найденный репозиторий.
	/// </summary>
	[Process("Hub.Projects.Repositories.Add")]
	public class HubProjectsRepositoriesAdd : BaseTypedProcess<HubProjectsRepositoriesAddInitObject, HubProjectsRepositoriesAddContext, HubProjectsRepositoriesAddProcessResult>, IProcessScript {
		/// <summary>
		/// The raw JSON init object and session go to the base class, which supplies the typed
		/// InitObject that every stage reads its ids from.
		/// </summary>
		public HubProjectsRepositoriesAdd(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session) : base(initObject, session) { }

		public override string Layer => "platform";

		public StartDefinition Start() {
			StartDefinition stage = new StartDefinition(nameof(Start));
			stage.GetNextStage = () => ProjectGet;
			return stage;
		}

		/// <summary>
		/// Returns whatever Error holds when this stage is reached, so each branch that routes here
		/// sets Error first.
		/// </summary>
		public EndDefinition Failed() {
			EndDefinition stage = new EndDefinition(nameof(Failed));
			stage.GetData = stage => FailedResult(Error);
			return stage;
		}

		public EndDefinition Success() {
			EndDefinition stage = new EndDefinition(nameof(Success));
			// Context.Link is set only by LinkAdd, which is the only stage that routes to Success.
			stage.GetData = stage => SuccessResult(new HubProjectsRepositoriesAddProcessResult { Link = Context.Link });
			return stage;
		}

		public CRUDGet<ProjectEntity> ProjectGet() {
			CRUDGet<ProjectEntity> stage = new CRUDGet<ProjectEntity>("Получаем проект");
			stage.GetData = stage => new CRUDGetRequest { Id = InitObject.ProjectId };
			stage.GetNextStage = result => LinkGet;
			// Only EntityNotFound is rewritten to ProjectNotFound and sent to Failed; for any
			// other code this returns null and leaves Error unchanged.
			stage.GetNextErrorStage = () => {
				if (Error.Code == "EntityNotFound") {
					Error = SAL.Abstractions.SALError.Create("ProjectNotFound", $"Проекта #{InitObject.ProjectId} нет");
					return Failed;
				}
				return null;
			};
			return stage;
		}

		public CRUDQuerySingle<ProjectRepositoryEntity> LinkGet() {
			CRUDQuerySingle<ProjectRepositoryEntity> stage = new CRUDQuerySingle<ProjectRepositoryEntity>("Получаем существующую связь");
			// Both ids must match, e.g. ProjectId 5 with RepositoryId 12 matches only the row
			// pairing exactly those two; Default is set to true, and the next step treats a null
			// Model as no existing link.
			stage.GetData = stage => new CRUDQuerySingleRequest {
				Filter = Filter("And",
					Condition("long", nameof(ProjectRepositoryEntity.ProjectId), "Equal", InitObject.ProjectId),
					Condition("long", nameof(ProjectRepositoryEntity.RepositoryId), "Equal", InitObject.RepositoryId)
				),
				Default = true
			};
			// An existing link stops the process here, before the repository is loaded or anything
			// is written.
			stage.GetNextStage = result => {
				if (result.Model != null) {
					Error = SAL.Abstractions.SALError.Create("LinkAlreadyExists", "Репозиторий уже подключён к проекту");
					return Failed;
				}
				return RepositoryGet;
			};
			return stage;
		}

		public CRUDGet<AdapterRepositoryEntity> RepositoryGet() {
			CRUDGet<AdapterRepositoryEntity> stage = new CRUDGet<AdapterRepositoryEntity>("Получаем репозиторий");
			stage.GetData = stage => new CRUDGetRequest { Id = InitObject.RepositoryId };
			stage.GetNextStage = result => {
				Context.Repository = result.Model;
				return LinkAdd;
			};
			// Same mapping as in ProjectGet: only EntityNotFound becomes RepositoryNotFound, and
			// other codes return null.
			stage.GetNextErrorStage = () => {
				if (Error.Code == "EntityNotFound") {
					Error = SAL.Abstractions.SALError.Create("RepositoryNotFound", $"Репозитория #{InitObject.RepositoryId} нет в реестре кода");
					return Failed;
				}
				return null;
			};
			return stage;
		}

		public CRUDAdd<ProjectRepositoryEntity> LinkAdd() {
			CRUDAdd<ProjectRepositoryEntity> stage = new CRUDAdd<ProjectRepositoryEntity>("Добавляем связь");
			// Built only from the two init ids; result.Model, not this object, becomes
			// Context.Link.
			stage.GetData = stage => new ProjectRepositoryEntity { ProjectId = InitObject.ProjectId, RepositoryId = InitObject.RepositoryId };
			stage.GetNextStage = result => {
				Context.Link = result.Model;
				return Success;
			};
			return stage;
		}
	}

	public class HubProjectsRepositoriesAddInitObject {
		public long ProjectId { get; set; }
		public long RepositoryId { get; set; }
	}

	public class HubProjectsRepositoriesAddContext {
		public ProjectRepositoryEntity Link { get; set; }
		public AdapterRepositoryEntity Repository { get; set; }
	}

	public class HubProjectsRepositoriesAddProcessResult {
		public ProjectRepositoryEntity Link { get; set; }
	}

	/// <summary>
	/// These constants match the codes passed to SALError.Create in the stages above, with a
	/// Description for each.
	/// </summary>
	public class HubProjectsRepositoriesAddErrors {
		[Description("Проекта нет — удалён или ссылка устарела")]
		public const string ProjectNotFound = "ProjectNotFound";
		[Description("Репозиторий уже подключён к проекту")]
		public const string LinkAlreadyExists = "LinkAlreadyExists";
		[Description("Репозитория нет в реестре кода")]
		public const string RepositoryNotFound = "RepositoryNotFound";
	}
}
