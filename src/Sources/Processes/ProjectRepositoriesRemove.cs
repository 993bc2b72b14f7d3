/*
 * Unlinks a repository from a project as a chain of stages: Start goes to LinkGet, which finds the
 * link row by project and repository id, and LinkDelete then removes that row by its own Id. The
 * found link is kept in Context.Link and returned on Success, so the caller gets the deleted
 * record. When no link matches, the process ends in Failed with LinkNotFound and nothing is
 * deleted. Only the link row is removed; the repository entity is never touched.
 */
using CRUD.Core.Contract;
using CRUD.Models.ProjectRepository;
using System.ComponentModel;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS {
	/// <summary>
	/// Отключение репозитория от проекта. Удаляется только связь — репозиторий остаётся в реестре.
	/// </summary>
	[Process("Hub.Projects.Repositories.Remove")]
	public class HubProjectsRepositoriesRemove : BaseTypedProcess<HubProjectsRepositoriesRemoveInitObject, HubProjectsRepositoriesRemoveContext, HubProjectsRepositoriesRemoveProcessResult>, IProcessScript {
		public HubProjectsRepositoriesRemove(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session) : base(initObject, session) { }

		public override string Layer => "platform";

		public StartDefinition Start() {
			StartDefinition stage = new StartDefinition(nameof(Start));
			stage.GetNextStage = () => LinkGet;
			return stage;
		}

		public EndDefinition Failed() {
			EndDefinition stage = new EndDefinition(nameof(Failed));
			// Returns whatever Error holds; LinkGet sets it to LinkNotFound before routing here.
			stage.GetData = stage => FailedResult(Error);
			return stage;
		}

		public EndDefinition Success() {
			EndDefinition stage = new EndDefinition(nameof(Success));
			// Link is the entity read in LinkGet before the delete, not something returned by the
			// delete call.
			stage.GetData = stage => SuccessResult(new HubProjectsRepositoriesRemoveProcessResult { Link = Context.Link });
			return stage;
		}

		public CRUDQuerySingle<ProjectRepositoryEntity> LinkGet() {
			CRUDQuerySingle<ProjectRepositoryEntity> stage = new CRUDQuerySingle<ProjectRepositoryEntity>("Получаем связь");
			stage.GetData = stage => new CRUDQuerySingleRequest {
				Filter = Filter("And",
					Condition("long", nameof(ProjectRepositoryEntity.ProjectId), "Equal", InitObject.ProjectId),
					Condition("long", nameof(ProjectRepositoryEntity.RepositoryId), "Equal", InitObject.RepositoryId)
				),
				Default = true
			};
			stage.GetNextStage = result => {
				// Stored before the null check so that LinkDelete can read the row Id; with
				// Default set, a null Model means no row matches the pair, and the process goes to
				// Failed.
				Context.Link = result.Model;
				if (Context.Link == null) {
					Error = SAL.Abstractions.SALError.Create(HubProjectsRepositoriesRemoveErrors.LinkNotFound, "Репозиторий не подключён к проекту");
					return Failed;
				}
				return LinkDelete;
			};
			return stage;
		}

		public CRUDDelete<ProjectRepositoryEntity> LinkDelete() {
			CRUDDelete<ProjectRepositoryEntity> stage = new CRUDDelete<ProjectRepositoryEntity>("Удаляем связь");
			// Deletes by the link's own Id rather than by the id pair; this needs a non-null
			// Context.Link, which LinkGet guarantees on the only path that leads here.
			stage.GetData = stage => new CRUDDeleteRequest { Id = Context.Link.Id };
			stage.GetNextStage = result => Success;
			return stage;
		}
	}

	public class HubProjectsRepositoriesRemoveInitObject {
		public long ProjectId { get; set; }
		public long RepositoryId { get; set; }
	}

	public class HubProjectsRepositoriesRemoveContext {
		public ProjectRepositoryEntity Link { get; set; }
	}

	public class HubProjectsRepositoriesRemoveProcessResult {
		public ProjectRepositoryEntity Link { get; set; }
	}

	public class HubProjectsRepositoriesRemoveErrors {
		[Description("Репозиторий не подключён к проекту — удалять нечего")]
		public const string LinkNotFound = "LinkNotFound";
	}
}
