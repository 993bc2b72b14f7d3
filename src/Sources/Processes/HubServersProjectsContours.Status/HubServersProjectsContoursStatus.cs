/*
 * Reports a contour's containers. It loads the contour, its server and project, then runs a script
 * on the server's agent that lists every container whose name starts with the contour tag. It
 * parses that list from the returned log tail into Containers and an Online flag. Nothing is
 * written to the operation journal.
 */
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using System.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
	// Состояние контура: контейнеры контура на его сервере (docker ps по тегу) — через агент
	// сервера. Только чтение: в журнал операций не пишется.
	[Process("Hub.Servers.Projects.Contours.Status")]
	public class HubServersProjectsContoursStatus : BaseTypedProcess<HubServersProjectsContoursStatusInitObject, HubServersProjectsContoursStatusContext, HubServersProjectsContoursStatusProcessResult>, IProcessScript
	{
		public HubServersProjectsContoursStatus(JToken initObject, JObject session) : base(initObject, session)
		{
		}

		public override string Layer => "platform";

		public StartDefinition Start() => new StartDefinition("Start")
		{
			GetNextStage = () => ContourGet
		};

		public EndDefinition Failed() => new EndDefinition("Failed")
		{
			GetData = stage => FailedResult(Error)
		};

		public EndDefinition Success() => new EndDefinition("Success")
		{
			GetData = stage => SuccessResult(new HubServersProjectsContoursStatusProcessResult
			{
				Online = Context.Online, Containers = Context.Containers
			})
		};

		public CRUDGet<ContourEntity> ContourGet() => new CRUDGet<ContourEntity>("Получаем контур")
		{
			GetData = stage => new CRUDGetRequest {Id = InitObject.ContourId},
			GetNextStage = result =>
			{
				Context.Contour = result.Model;
				return ServerGet;
			},
			GetNextErrorStage = () =>
			{
				// Only EntityNotFound becomes ContourNotFound; other errors return null and leave
				// Error unchanged.
				if (Error.Code == "EntityNotFound")
				{
					Error = SALError.Create(HubServersProjectsContoursStatusErrors.ContourNotFound, $"Контура #{InitObject.ContourId} нет", null, null);
					return Failed;
				}

				return null;
			}
		};

		public CRUDGet<ServerEntity> ServerGet() => new CRUDGet<ServerEntity>("Получаем сервер")
		{
			GetData = stage => new CRUDGetRequest {Id = Context.Contour.ServerId},
			GetNextStage = result =>
			{
				Context.Server = result.Model;
				return ProjectGet;
			}
		};

		public CRUDGet<ProjectEntity> ProjectGet() => new CRUDGet<ProjectEntity>("Получаем проект")
		{
			GetData = stage => new CRUDGetRequest {Id = Context.Contour.ProjectId},
			GetNextStage = result =>
			{
				Context.Project = result.Model;
				return Containers;
			}
		};

		/// <summary>
		/// docker ps -a also lists stopped containers, and paste joins the per-container JSON
		/// objects with commas, so CONTAINERS=[...] is one JSON array; with no containers it prints
		/// CONTAINERS=[].
		/// </summary>
		public ScriptDefinition Containers() => new ScriptDefinition("Контейнеры контура")
		{
			Script = "set -euo pipefail\n"
				+ ". /deploy/scripts/lib.sh\n"
				+ "resolve_contour \"$1\" \"$2\"\n"
				+ "# Контейнеры контура — по тегу, как при удалении: и вне активных профилей тоже.\n"
				+ "# Одной строкой: в хвост лога попадает весь список\n"
				+ "LIST=$(docker ps -a --filter \"name=^${TAG}-\" --format '{{json .}}' | paste -sd, -)\n"
				+ "echo \"CONTAINERS=[$LIST]\"",
			GetData = stage =>
			{
				stage.CommandHandlerType = "Server.Agent";
				stage.CommandHandlerName = Context.Server.Name;
				// The log name holds no operation id, so every status check of the same contour
				// reuses the same name.
				return new
				{
					Args = new[] {Context.Project.Name, Context.Contour.Name},
					LogName = $"status_{Context.Project.Name}-{Context.Contour.Name}",
					Step = "Containers",
					Timeout = "00:01:00"
				};
			},
			GetNextStage = () =>
			{
				// The last CONTAINERS= line in the tail is used; if the tail has none, Last throws
				// InvalidOperationException.
				var line = ((string)Result["LogTail"]).Split('\n').Last(x => x.StartsWith("CONTAINERS="));
				// Each docker entry is cut down to Name, Image, State and Status, with Name taken
				// from docker's Names field.
				Context.Containers = new JArray(JArray.Parse(line.Substring("CONTAINERS=".Length)).Select(x => new JObject
				{
					["Name"] = x["Names"], ["Image"] = x["Image"], ["State"] = x["State"], ["Status"] = x["Status"]
				}));
				// Контур в сети — хоть один его контейнер работает
				Context.Online = Context.Containers.Any(x => (string)x["State"] == "running");
				return Success;
			}
		};
	}
}
