/*
 * Stops a contour's containers. It loads the contour, its server and project, opens a Contour.Stop
 * operation record with its log path, then runs a stop script on the server's agent. On success
 * the contour is marked stopped and the operation closes as succeeded. A script error closes the
 * operation as failed and ends in Failed. Later stages read the Context fields that earlier ones
 * set, so the order cannot change.
 */
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;
using CRUD.Models.ServerOperation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using System;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
	// Остановка контура: compose останавливает его контейнеры, без удаления — каталог, тома
	// и данные на месте, запуск поднимает те же. Работа — скриптом через агент сервера;
	// журнал операций — «Операции сервера».
	[Process("Hub.Servers.Projects.Contours.Stop")]
	public class HubServersProjectsContoursStop : BaseTypedProcess<HubServersProjectsContoursStopInitObject, HubServersProjectsContoursStopContext, HubServersProjectsContoursStopProcessResult>, IProcessScript
	{
		public HubServersProjectsContoursStop(JToken initObject, JObject session) : base(initObject, session)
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
			GetData = stage => SuccessResult(new HubServersProjectsContoursStopProcessResult
			{
				OperationId = Context.OperationId, LogTail = Context.LogTail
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
				// A missing contour becomes ContourNotFound; any other error code returns null and
				// leaves Error as it was.
				if (Error.Code == "EntityNotFound")
				{
					Error = SALError.Create(HubServersProjectsContoursStopErrors.ContourNotFound, $"Контура #{InitObject.ContourId} нет", null, null);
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
				return OperationAdd;
			}
		};

		public CRUDAdd<ServerOperationEntity> OperationAdd() => new CRUDAdd<ServerOperationEntity>("Журналируем остановку")
		{
			GetData = stage => new ServerOperationEntity
			{
				ServerId = Context.Server.Id,
				ContourId = Context.Contour.Id,
				Type = "Contour.Stop",
				Status = "running",
				ProcessId = (long)Session["ProcessId"],
				Summary = $"{Context.Project.Name}/{Context.Contour.Name} — остановка"
			},
			GetNextStage = result =>
			{
				// The log path needs the operation id, so it is built after the add. With project
				// 'shop', contour 'test' and id 42 the file is stop_shop-test_42.log in the
				// agent's operations directory.
				Context.OperationId = result.Model.Id;
				// Лог операции агент пишет в /var/lib/sal-agent/operations
				Context.LogFile = $"/var/lib/sal-agent/operations/stop_{Context.Project.Name}-{Context.Contour.Name}_{Context.OperationId}.log";
				return OperationLogFile;
			}
		};

		/// <summary>
		/// The journal holds the log path before the script starts.
		/// </summary>
		public CRUDUpdate<ServerOperationEntity> OperationLogFile() => new CRUDUpdate<ServerOperationEntity>("Путь лога в журнал")
		{
			GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
				.Set(x => x.LogFile, Context.LogFile),
			GetNextStage = result => StopServices
		};

		/// <summary>
		/// The script always passes the dev and files profiles, then one more per comma-separated
		/// EXTRA_PROFILES entry, so compose stop reaches containers of each listed profile. Under
		/// set -euo pipefail it stops at the first failing command.
		/// </summary>
		public ScriptDefinition StopServices() => new ScriptDefinition("Останавливаем контейнеры")
		{
			Script = "set -euo pipefail\n"
				+ ". /deploy/scripts/lib.sh\n"
				+ "resolve_contour \"$1\" \"$2\"\n"
				+ "require_contour\n"
				+ "# Старые .env без SERVER_NAME валят интерполяцию compose — добиваем\n"
				+ "grep -q '^SERVER_NAME=' \"$DIR/.env\" || echo \"SERVER_NAME=$(hostname)\" >> \"$DIR/.env\"\n"
				+ "load_env\n"
				+ "# Все профили, как при удалении: контейнеры вне профилей контура тоже останавливаются\n"
				+ "PROFILES=\"--profile dev --profile files\"\n"
				+ "for p in $(printf %s \"${EXTRA_PROFILES:-}\" | tr ',' ' '); do\n"
				+ "    PROFILES=\"$PROFILES --profile $p\"\n"
				+ "done\n"
				+ "# Только stop: контейнеры, сеть и тома остаются — данные контура не трогаем\n"
				+ "# shellcheck disable=SC2086\n"
				+ "dc $PROFILES stop\n"
				+ "say \"контур '$TAG' остановлен; каталог и данные на месте\"",
			GetData = stage =>
			{
				stage.CommandHandlerType = "Server.Agent";
				stage.CommandHandlerName = Context.Server.Name;
				// LogName is the log file name without .log, for example stop_shop-test_42, so the
				// agent writes into the file recorded in the journal; the stop may take up to five
				// minutes.
				return new
				{
					Args = new[] {Context.Project.Name, Context.Contour.Name},
					LogName = System.IO.Path.GetFileNameWithoutExtension(Context.LogFile),
					Step = "StopServices",
					Timeout = "00:05:00"
				};
			},
			GetNextStage = () =>
			{
				// The agent's LogTail is kept for the process result.
				Context.LogTail = (string)Result["LogTail"];
				return ContourStopped;
			},
			GetNextErrorStage = () => OperationFail
		};

		/// <summary>
		/// Only Status is patched, and it is written before the operation is closed as succeeded.
		/// </summary>
		public CRUDUpdate<ContourEntity> ContourStopped() => new CRUDUpdate<ContourEntity>("Контур остановлен")
		{
			GetData = stage => CRUDPatch.Of<ContourEntity>(Context.Contour.Id)
				.Set(x => x.Status, "stopped"),
			GetNextStage = result => OperationSucceed
		};

		public CRUDUpdate<ServerOperationEntity> OperationSucceed() => new CRUDUpdate<ServerOperationEntity>("Закрываем журнал успехом")
		{
			GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
				.Set(x => x.Status, "succeeded")
				.Set(x => x.Summary, $"{Context.Project.Name}/{Context.Contour.Name} — контур остановлен")
				.Set(x => x.FinishedAt, DateTime.UtcNow),
			GetNextStage = result => Success
		};

		/// <summary>
		/// The failure summary appends Error?.Message, which gives empty text when Error is null.
		/// </summary>
		public CRUDUpdate<ServerOperationEntity> OperationFail() => new CRUDUpdate<ServerOperationEntity>("Закрываем журнал ошибкой")
		{
			GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
				.Set(x => x.Status, "failed")
				.Set(x => x.Summary, $"{Context.Project.Name}/{Context.Contour.Name} — остановка: {Error?.Message}")
				.Set(x => x.FinishedAt, DateTime.UtcNow),
			GetNextStage = result => Failed
		};
	}
}
