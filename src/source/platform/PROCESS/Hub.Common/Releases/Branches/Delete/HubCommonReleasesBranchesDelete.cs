/*
 * Deletes one release or hotfix branch from the git repositories behind a project's chosen layers
 * and named code repositories. It then reports, for each repository, whether the branch was
 * deleted or was already missing. Stages chain through GetNextStage: the project is loaded and the
 * branch name checked, then layer links and layers are fetched if layers were requested, then code
 * repositories if any were named, and finally a shell script runs on a build agent. Context
 * carries the project, layer ids, layers, repositories and the Deleted list between stages, so
 * each stage relies on fields filled earlier. A stage ends the run in Failed by setting Error
 * first, and a request with neither layers nor code repositories goes straight to Success with an
 * empty list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CRUD.Core.Contract;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Layer;
using CRUD.Models.Project;
using CRUD.Models.ProjectLayer;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
	/// <summary>
	/// Сценарий Hub.Common.Releases.Branches.Delete:
	/// проект → ветка в слоях и коде → перечень удалённого.
	/// Ветка уже отсутствует — не ошибка (повтор безопасен).
	/// </summary>
	[Process("Hub.Common.Releases.Branches.Delete")]
	public class HubCommonReleasesBranchesDelete : BaseTypedProcess<HubCommonReleasesBranchesDeleteInitObject, HubCommonReleasesBranchesDeleteContext, HubCommonReleasesBranchesDeleteProcessResult>, IProcessScript
	{

		public HubCommonReleasesBranchesDelete(JToken initObject, JObject session) : base(initObject, session) { }
		public override string Layer => "platform";


		/// <summary>
		/// Стадия запуска процесса
		/// </summary>
		public StartDefinition Start()
		{
			StartDefinition stage = new StartDefinition("Start");
			stage.GetNextStage = () =>
			{
				return ProjectGet;
			};
			return stage;
		}


		/// <summary>
		/// Стадия завершения процесса с ошибкой
		/// </summary>
		public EndDefinition Failed()
		{
			EndDefinition stage = new EndDefinition("Failed");
			// Builds the failure result from whatever Error the diverting stage set just before
			// returning Failed.
			stage.GetData = (stage) =>
			FailedResult(Error);
			return stage;
		}


		/// <summary>
		/// Стадия завершения процесса успешно
		/// </summary>
		public EndDefinition Success()
		{
			EndDefinition stage = new EndDefinition("Success");
			// Branches falls back to an empty array if Deleted was never filled, so the result
			// always carries a list.
			stage.GetData = (stage) =>
			SuccessResult(new HubCommonReleasesBranchesDeleteProcessResult
			{
				Name = InitObject.Name,
				Branches = Context.Deleted ?? new JArray()
			});
			return stage;
		}

		/// <summary>
		/// Получаем проект
		/// </summary>
		public CRUDGet<ProjectEntity> ProjectGet()
		{
			CRUDGet<ProjectEntity> stage = new CRUDGet<ProjectEntity>("Получаем проект");
			stage.GetData = (stage) =>
			new CRUDGetRequest
			{
				Id = InitObject.ProjectId
			};
			stage.GetNextStage = (result) =>
			{
				// The project is kept because later stages use its Name in the layer error message
				// and in the agent client name.
				Context.Project = result.Model;
				//Ветки платформы: под удаление уходят только rel/{ver} и hotfix/*
				if (string.IsNullOrWhiteSpace(InitObject.Name) || !(InitObject.Name.StartsWith("rel/") || InitObject.Name.StartsWith("hotfix/")))
				{
					// For example, main or release/1.0 fails here, while rel/2.0 and
					// hotfix/fix-login pass; the prefix check is case-sensitive.
					Error = SALError.Create("BranchNameInvalid", $"Ветка {InitObject.Name}: платформа удаляет только rel/{{ver}} и hotfix/*");
					return Failed;
				}
				//Слои проекта, коды — по именам; в коде существующая ветка удаляется, отсутствующая считается удалённой
				if (InitObject.Layers?.Length > 0)
					return ProjectLayersGet;
				// With no layers requested, the two layer stages are skipped and only code
				// repositories are looked up.
				if (InitObject.CodeRepositories?.Length > 0)
					return RepositoriesGet;
				Context.Deleted = [];
				return Success;
			};
			// Only EntityNotFound is turned into ProjectNotFound and routed to Failed; for any
			// other error this returns no stage.
			stage.GetNextErrorStage = () =>
			{
				if (Error.Code == "EntityNotFound")
				{
					Error = SALError.Create("ProjectNotFound", $"Проекта #{InitObject.ProjectId} нет");
					return Failed;
				}
				return null;
			};
			return stage;
		}

		/// <summary>
		/// Получаем связи слоёв
		/// </summary>
		public CRUDQuery<ProjectLayerEntity> ProjectLayersGet()
		{
			CRUDQuery<ProjectLayerEntity> stage = new CRUDQuery<ProjectLayerEntity>("Получаем связи слоёв");
			stage.GetData = (stage) =>
			{
				CRUDQueryRequest request = new CRUDQueryRequest();
				(request).Filter = QB.Filter("And",
				QB.Condition("long", "ProjectId", "Equal", InitObject.ProjectId));
				return request;
			};
			stage.GetNextStage = (result) =>
			{
				// These are the ids of every layer linked to the project, and they narrow the next
				// query to the project's own layers.
				Context.LayerIds = [.. result.Models.Select(x => x.LayerId)];
				return LayersGet;
			};
			return stage;
		}

		/// <summary>
		/// Слои проекта из списка
		/// </summary>
		public CRUDQuery<LayerEntity> LayersGet()
		{
			CRUDQuery<LayerEntity> stage = new CRUDQuery<LayerEntity>("Слои проекта из списка");
			stage.GetData = (stage) =>
			{
				// Both conditions must hold, so a layer that exists in Hub but is not linked to
				// the project is not returned and is reported as missing below.
				CRUDQueryRequest request = new CRUDQueryRequest();
				(request).Filter = QB.Filter("And",
				QB.Condition("long[]", "Id", "In", Context.LayerIds),
				QB.Condition("string[]", "Name", "In", InitObject.Layers));
				return request;
			};
			stage.GetNextStage = (result) =>
			{
				Context.Layers = result.Models;
				//Имя слоя из состава проекта, отсутствующее в слоях Hub, — отказ сценария
				string[] missing = [.. InitObject.Layers.Where(name => Context.Layers.All(l => l.Name != name))];
				if (missing.Length > 0)
				{
					Error = SALError.Create("LayerNotFound", $"Среди слоёв проекта {Context.Project.Name} нет: {string.Join(", ", missing)}");
					return Failed;
				}
				if (InitObject.CodeRepositories?.Length > 0)
					return RepositoriesGet;
				return BranchDelete;
			};
			return stage;
		}

		/// <summary>
		/// Репозитории кода
		/// </summary>
		public CRUDQuery<AdapterRepositoryEntity> RepositoriesGet()
		{
			CRUDQuery<AdapterRepositoryEntity> stage = new CRUDQuery<AdapterRepositoryEntity>("Репозитории кода");
			stage.GetData = (stage) =>
			{
				CRUDQueryRequest request = new CRUDQueryRequest();
				(request).Filter = QB.Filter("And",
				QB.Condition("string[]", "Name", "In", InitObject.CodeRepositories));
				return request;
			};
			stage.GetNextStage = (result) =>
			{
				Context.Repositories = result.Models;
				//Имя репозитория кода из списка, отсутствующее в реестре Hub, — отказ сценария
				string[] missing = [.. InitObject.CodeRepositories.Where(name => Context.Repositories.All(r => r.Name != name))];
				if (missing.Length > 0)
				{
					Error = SALError.Create("RepositoryNotFound", $"В реестре кода нет репозиториев: {string.Join(", ", missing)}");
					return Failed;
				}
				return BranchDelete;
			};
			return stage;
		}

		/// <summary>
		/// Удаляем ветку в слоях и коде
		/// </summary>
		public ScriptDefinition BranchDelete()
		{
			// The script takes the branch name followed by kind, name and URL triples. For each
			// triple it puts the token into the https URL as the oauth2 user and checks the remote
			// with ls-remote. A missing branch is recorded as missing and skipped; otherwise the
			// branch is deleted by a push from an empty temporary repository. A failed push prints
			// its stderr and exits 1 before SUMMARY is echoed.
			ScriptDefinition stage = new ScriptDefinition("Удаляем ветку в слоях и коде")
			{
				//GIT_TOKEN — из окружения агента; тройки «вид имя репо» идут после имени ветки
				Script = @"set -euo pipefail
BRANCH=""$1""; shift 1
TMP=$(mktemp -d)
trap 'rm -rf ""$TMP""' EXIT
# Повтор безопасен: ветки нет — отмечаем missing и идём дальше. Тройки «вид имя репо».
# Итоговые строки BRANCH — в конце одной строкой, base64 (ответ агента — хвост лога в 15 строк), шум push GitLab — только при ошибке
: > ""$TMP/summary""
# push по URL работает только изнутри репозитория — пустой временный
git init --quiet ""$TMP/repo""
while [ $# -ge 3 ]; do
    KIND=""$1""; NAME=""$2""; REPO=""$3""; shift 3
    AUTH=$(printf %s ""$REPO"" | sed ""s|https://|https://oauth2:${GIT_TOKEN}@|"")
    if ! git ls-remote --heads ""$AUTH"" ""$BRANCH"" | grep -q .; then
        echo ""$KIND $NAME: ветки $BRANCH нет""
        printf 'BRANCH\t%s\t%s\tmissing\n' ""$KIND"" ""$NAME"" >> ""$TMP/summary""
        continue
    fi
    git -C ""$TMP/repo"" push --quiet ""$AUTH"" --delete ""$BRANCH"" 2> ""$TMP/push.err"" || { cat ""$TMP/push.err""; exit 1; }
    echo ""$KIND $NAME: ветка $BRANCH удалена""
    printf 'BRANCH\t%s\t%s\tdeleted\n' ""$KIND"" ""$NAME"" >> ""$TMP/summary""
done
echo ""SUMMARY $(base64 -w0 ""$TMP/summary"")"""
			};
			stage.GetData = (stage) =>
			{
				// Runs the script through the Server.Agent handler named builder_main.
				stage.CommandHandlerType = "Server.Agent";
				stage.CommandHandlerName = "builder_main";
				//Слои без репозитория — у них нечего удалять
				IEnumerable<string> pairs = Context.Layers.Where(l => !string.IsNullOrEmpty(l.Repo)).SelectMany(l => (IEnumerable<string>)["layer", l.Name, l.Repo])
					.Concat(Context.Repositories.SelectMany(r => (IEnumerable<string>)["code", r.Name, r.Repo]));
				// The argument order matches the script's shift 1 followed by shift 3 per triple.
				// The agent supplies GIT_TOKEN by name. For project P and branch rel/1.2,
				// ClientName becomes branch_P_rel_1.2_delete.
				return new
				{
					Arguments = (string[])[InitObject.Name, .. pairs],
					Variables = (string[])["GIT_TOKEN"],
					ClientName = $"branch_{Context.Project.Name}_{InitObject.Name.Replace('/', '_')}_delete",
					HandlerName = "BranchDelete",
					Timeout = "00:03:00"
				};
			};
			stage.GetNextStage = () =>
			{
				// Deleted is reset here, so it lists only what this agent run reported.
				Context.Deleted = [];
				//Строки-отметки агента из хвоста лога: поля разделены табами
				foreach (string line in ((string)Result["LogTail"]).Split('\n')
					.SelectMany(l => l.StartsWith("SUMMARY ") ? Encoding.UTF8.GetString(Convert.FromBase64String(l.Substring("SUMMARY ".Length).Trim())).Split('\n') : new[] { l }))
				{
					if (!line.StartsWith("BRANCH\t"))
						continue;
					string[] parts = line.Split('\t');
					// For example, BRANCH, layer, core, deleted joined by tabs becomes {type:
					// layer, name: core, action: deleted}; Trim strips a trailing carriage return
					// or space from the action.
					Context.Deleted.Add(JObject.FromObject(new { type = parts[1], name = parts[2], action = parts[3].Trim() }));
				}
				return Success;
			};
			return stage;
		}

	}
}
