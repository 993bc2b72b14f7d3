/*
 * Removes a contour from a server as a chain of stages. It loads the contour, its server and its
 * project from CRUD storage, opens a server operation record, and runs three shell scripts on the
 * server's agent. It then deletes the contour record and closes the operation as succeeded or
 * failed. Each stage returns a definition whose GetNextStage names the next stage, and all state
 * passes through Context, so each stage relies on fields filled by earlier ones. A failing script
 * stage branches to OperationFail and then Failed; a missing contour goes straight to Failed with
 * no operation record.
 */
using System;
using ELTATIX.Common.Definitions.Process;
using CRUD.Models.Contour;
using ELTATIX.Sources.PROCESS;
using CRUD.Core.Contract;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Models.Project;
using CRUD.Models.Server;
using CRUD.Models.ServerOperation;
using SAL.Abstractions;
namespace ELTATIX.Sources.PROCESS;

//region action	ЗАГОЛОВОК ПРОЦЕССА
[global::ELTATIX.Common.Definitions.Process.Process("Hub.Common.Contours.Remove")]
public class HubCommonContoursRemove : BaseTypedProcess<HubCommonContoursRemoveInitObject,HubCommonContoursRemoveContext,HubCommonContoursRemoveProcessResult>, IProcessScript
{
	/// <summary>
	/// The session handed to the base is read later for its ProcessId entry when the operation
	/// record is created.
	/// </summary>
	public HubCommonContoursRemove(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session) : base(initObject, session)
	{
	}
	public override string Layer => "platform";
	//endregion action	ЗАГОЛОВОК ПРОЦЕССА

	//region action	СТАРТ v1.3
	public ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition Start()
	{
		// Start does no work and only hands control to ContourGet.
		return new StartDefinition("Start")
		{
			GetNextStage = () => ContourGet
		};
	}
	//endregion action	СТАРТ


	//region action	Отказ
	public ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition Failed()
	{
		// Reports whatever Error holds when this stage is reached, for example the ContourNotFound
		// error set in ContourGet.
		return new EndDefinition("Failed")
		{
			GetData = stage => FailedResult(Error)
		};
	}
	//endregion action Отказ


	//region action	Выход success 1.0
	public ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition Success()
	{
		// OperationId and the final LogName are both set by OperationAdd, which every path to
		// Success passes through.
		return new EndDefinition("Success")
		{
			GetData = stage => SuccessResult(new HubCommonContoursRemoveProcessResult
			{
				OperationId	= Context.OperationId,
				LogName		= Context.LogName
			})
		};
	}
	//endregion action	Выход success 1.0


	//region action	CRUD get Получаем контур
	public ELTATIX.Common.Definitions.Stages.Definitions.CRUDGet<ContourEntity> ContourGet()
	{
		return new CRUDGet<ContourEntity>("Получаем контур")
		{
			GetData = stage => new CRUDGetRequest
			{
				Id = InitObject.ContourId
			},
			GetNextStage = result =>
			{
				// Later stages read ServerId, ProjectId, Id and Name from this contour, so it must
				// be stored before ServerGet runs.
				Context.Contour = result.Model;

				return ServerGet;
			},
			GetNextErrorStage = () =>
			{
				// Only a missing entity becomes the process's own ContourNotFound error and goes
				// to Failed; no operation record exists yet, so there is nothing to close.
				if (Error.Code == "EntityNotFound")
				{
					Error = SALError.Create("ContourNotFound", $"Контура #{InitObject.ContourId} нет", null, null);

					return Failed;
				}

				// Any other error code yields null instead of a named error stage.
				return null;
			}
		};
	}
	//endregion action	CRUD get Получаем контур


	//region action	CRUD get Получаем сервер
	public ELTATIX.Common.Definitions.Stages.Definitions.CRUDGet<ServerEntity> ServerGet()
	{
		// The server's Name becomes the CommandHandlerName of every script stage, and its Id goes
		// into the operation record.
		return new CRUDGet<ServerEntity>("Получаем сервер")
		{
			GetData = stage => new CRUDGetRequest
			{
				Id = Context.Contour.ServerId
			},
			GetNextStage = result =>
			{
				Context.Server = result.Model;

				return ProjectGet;
			}
		};
	}
	//endregion action	CRUD get Получаем сервер


	//region action	CRUD get Получаем проект
	public ELTATIX.Common.Definitions.Stages.Definitions.CRUDGet<ProjectEntity> ProjectGet()
	{
		return new CRUDGet<ProjectEntity>("Получаем проект")
		{
			GetData = stage => new CRUDGetRequest
			{
				Id = Context.Contour.ProjectId
			},
			GetNextStage = result =>
			{
				Context.Project = result.Model;

				// For project shop and contour dev this gives remove_shop-dev; OperationAdd later
				// appends the record id.
				Context.LogName = $"remove_{Context.Project.Name}-{Context.Contour.Name}";
				// These become the positional arguments $1 and $2 of each script, which passes
				// them to resolve_contour before using TAG and DIR.
				Context.Args = [Context.Project.Name, Context.Contour.Name];

				return OperationAdd;
			}
		};
	}
	//endregion action	CRUD get Получаем проект


	//region action	CRUD add Журналируем удаление
	public ELTATIX.Common.Definitions.Stages.Definitions.CRUDAdd<ServerOperationEntity> OperationAdd()
	{
		// The record is created with status running before any server-side change, so a failing
		// script has a record to mark failed; ProcessId is read from the session and cast to long.
		return new CRUDAdd<ServerOperationEntity>("Журналируем удаление")
		{
			GetData = stage => new ServerOperationEntity
			{
				ServerId	= Context.Server.Id,
				ContourId	= Context.Contour.Id,
				Type		= "Contour.Remove",
				Status		= "running",
				ProcessId	= (long)Session["ProcessId"],

				Summary 	= $"{Context.Project.Name}/{Context.Contour.Name} — удаление"
			},
			GetNextStage = result =>
			{
				Context.OperationId	= result.Model.Id;
				// The suffix ties the log name to this record: with id 42, remove_shop-dev becomes
				// remove_shop-dev_42, and the log file becomes remove_shop-dev_42.log.
				Context.LogName = $"{Context.LogName}_{Context.OperationId}";

				return OperationLogFile;
			}
		};
	}
	//endregion action	CRUD add Журналируем удаление


	//region action	CRUD update Путь лога в журнал
	public ELTATIX.Common.Definitions.Stages.Definitions.CRUDUpdate<ServerOperationEntity> OperationLogFile()
	{
		// Лог операции агент пишет в /var/lib/sal-agent/operations
		return new CRUDUpdate<ServerOperationEntity>("Путь лога в журнал")
		{
			GetData = stage =>	CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
								.Set(x =>x.LogFile, "/var/lib/sal-agent/operations/" + Context.LogName + ".log"),
			GetNextStage = result => { return DownServices; }
		};
	}
	//endregion action	CRUD update Путь лога в журнал


	//region action	Останавливаем контейнеры
	public ELTATIX.Common.Definitions.Stages.Definitions.ScriptDefinition DownServices()
	{
		// Compose down runs only when the contour's .env exists, after appending SERVER_NAME if
		// missing and disconnecting the agent's host from the contour network. Profiles dev and
		// files are always passed and EXTRA_PROFILES is split on commas, so a,b adds --profile a
		// --profile b. Either way, every container whose name starts with TAG- is then
		// force-removed.
		return new ELTATIX.Common.Definitions.Stages.Definitions.ScriptDefinition("Останавливаем контейнеры")
		{
			Script = ". /deploy/scripts/lib.sh\nresolve_contour \"$1\" \"$2\"\nif [ -f \"$DIR/.env\" ]; then\n    # Старые .env без SERVER_NAME валят интерполяцию compose — добиваем\n    grep -q '^SERVER_NAME=' \"$DIR/.env\" || echo \"SERVER_NAME=$(hostname)\" >> \"$DIR/.env\"\n    load_env\n    # Агент отключается от сети контура (внутренний канал SeedGateway) —\n    # иначе docker не даст снести сеть; отсутствие подключения — не ошибка\n    docker network disconnect \"${TAG}_network\" \"$(hostname)\" 2>/dev/null || true\n    # Профили контура из .env (hub) — иначе их контейнеры вне области down\n    PROFILES=\"--profile dev --profile files\"\n    for profile in $(printf %s \"${EXTRA_PROFILES:-}\" | tr \",\" \" \"); do\n        PROFILES=\"$PROFILES --profile $profile\"\n    done\n    # shellcheck disable=SC2086\n    dc $PROFILES down --remove-orphans\n    say \"контейнеры остановлены и удалены\"\nelse\n    say \"каталога/окружения нет — compose не зовём\"\nfi\n# Остатки по тегу (контейнеры вне активных профилей, следы прежних рождений):\n# контур удалён = ни одного контейнера с его именем\nLEFTOVERS=$(docker ps -aq --filter \"name=^${TAG}-\")\nif [ -n \"$LEFTOVERS\" ]; then\n    # shellcheck disable=SC2086\n    docker rm -f $LEFTOVERS >/dev/null\n    say \"снесены остатки контейнеров по тегу $TAG: $(echo \"$LEFTOVERS\" | wc -l)\"\nfi",
			GetData = stage =>
			{
				// The handler type and name are set on the stage before the payload is returned,
				// which sends the script to the agent of the contour's server; each script stage
				// sets the same pair.
				stage.CommandHandlerType = "Server.Agent";
				stage.CommandHandlerName = Context.Server.Name;

				// The payload carries the script arguments, the shared LogName, this step's Term
				// and a five-minute Timeout; NginxUnregister sends no Timeout and WipeData sends
				// three minutes.
				return new
				{
					Args		= Context.Args,
					LogName 	= Context.LogName,
					Term		= "DownServices",
					Timeout		= "00:05:00"
				};
			},
			GetNextStage = () => NginxUnregister,
			GetNextErrorStage = () => OperationFail
		};
	}
	//endregion action	Останавливаем контейнеры


	//region action	Убираем из входного nginx
	public ELTATIX.Common.Definitions.Stages.Definitions.ScriptDefinition NginxUnregister()
	{
		// A missing TAG.map counts as already unregistered and exits 0. Otherwise the map is
		// deleted, the nginx container leaves the contour network, and a failed reload only prints
		// a hint, so it does not fail the stage. This runs before WipeData removes that network.
		return new ELTATIX.Common.Definitions.Stages.Definitions.ScriptDefinition("Убираем из входного nginx")
		{
			Script = ". /deploy/scripts/lib.sh\nresolve_contour \"$1\" \"$2\"\nMAPS_DIR=\"${SERVER_NGINX_MAPS:-/opt/server-nginx/contours.d}\"\nNGINX=\"${SERVER_NGINX_CONTAINER:-server-nginx}\"\nif [ ! -f \"$MAPS_DIR/$TAG.map\" ]; then\n    say \"карты нет — пропуск\"\n    exit 0\nfi\nrm -f \"$MAPS_DIR/$TAG.map\"\ndocker network disconnect \"${TAG}_network\" \"$NGINX\" 2>/dev/null || true\ndocker exec \"$NGINX\" nginx -s reload 2>/dev/null || say \"перезагрузите входной nginx вручную\"\nsay \"карта $TAG.map убрана\"",
			GetData = stage =>
			{
				stage.CommandHandlerType = "Server.Agent";
				stage.CommandHandlerName = Context.Server.Name;

				return new
				{
					Args		= Context.Args,
					LogName 	= Context.LogName,
					Term		= "NginxUnregister"
				};
			},
			GetNextStage = () => WipeData,
			GetNextErrorStage = () => OperationFail
		};
	}
	//endregion action	Убираем из входного nginx


	//region action	Стираем данные
	// Уничтожает каталог контура, том данных, сеть и ключи агента.
	public ELTATIX.Common.Definitions.Stages.Definitions.ScriptDefinition WipeData()
	{
		// Irreversible: removes the data volume, DIR, the contour network and the agent's contour
		// key files, with volume and network errors ignored. The registry record is deleted only
		// after this stage succeeds.
		return new ELTATIX.Common.Definitions.Stages.Definitions.ScriptDefinition("Стираем данные")
		{
			Script = ". /deploy/scripts/lib.sh\nresolve_contour \"$1\" \"$2\"\ndocker volume rm \"${TAG}_service_store\" 2>/dev/null || true\nrm -rf \"$DIR\"\n# Сеть и ключи контура — часть контура: остаются мусором и вводят в\n# заблуждение (агент считает такой контур обслуживаемым по gateway-ключу)\ndocker network rm \"${TAG}_network\" 2>/dev/null || true\nrm -f \"${AGENT_SECRETS_DIR:-/var/lib/sal-agent/secrets}/contour-${TAG}-\"*\nsay \"данные контура '$TAG' удалены безвозвратно (каталог, том, сеть, ключи агента)\"",
			GetData = stage =>
			{
				stage.CommandHandlerType = "Server.Agent";
				stage.CommandHandlerName = Context.Server.Name;

				return new
				{
					Args		= Context.Args,
					LogName 	= Context.LogName,
					Term		= "WipeData",
					Timeout		= "00:03:00"
				};
			},
			GetNextStage = () => ContourDelete,
			GetNextErrorStage = () => OperationFail
		};
	}
	//endregion action	Стираем данные


	//region action	CRUD delete Удаляем запись реестра
	public ELTATIX.Common.Definitions.Stages.Definitions.CRUDDelete<ContourEntity> ContourDelete()
	{
		// Reached only after all three scripts succeed; a script failure goes to OperationFail and
		// leaves this record in place.
		return new CRUDDelete<ContourEntity>("Удаляем запись реестра")
		{
			GetData = stage => new CRUDDeleteRequest
			{
				Id = Context.Contour.Id
			},
			GetNextStage = result => OperationSucceed
		};
	}
	//endregion action	CRUD delete Удаляем запись реестра


	//region action	CRUD update Закрываем журнал успехом
	public ELTATIX.Common.Definitions.Stages.Definitions.CRUDUpdate<ServerOperationEntity> OperationSucceed()
	{
		// Closes the record opened by OperationAdd with status succeeded, a final summary and
		// FinishedAt in UTC.
		return new CRUDUpdate<ServerOperationEntity>("Закрываем журнал успехом")
		{
			GetData = stage =>	CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
								.Set(x =>x.Status, "succeeded")
								.Set(x => x.Summary, $"{Context.Project.Name}/{Context.Contour.Name} — контур удалён")
								.Set(x => x.FinishedAt, DateTime.UtcNow),
			GetNextStage = result => Success
		};
	}
	//endregion action	CRUD update Закрываем журнал успехом


	//region action	CRUD update Закрываем журнал неуспехом
	public ELTATIX.Common.Definitions.Stages.Definitions.CRUDUpdate<ServerOperationEntity> OperationFail()
	{
		// Marks the record failed with a UTC FinishedAt but leaves its summary unchanged; it is
		// reached only from the script stages, so OperationId is already set.
		return new CRUDUpdate<ServerOperationEntity>("Закрываем журнал неуспехом")
		{
			GetData = stage =>	CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
								.Set(x =>x.Status, "failed")
								.Set(x => x.FinishedAt, DateTime.UtcNow),
			GetNextStage = result => Failed
		};
	}
	//endregion action	CRUD update Закрываем журнал неуспехом
}
