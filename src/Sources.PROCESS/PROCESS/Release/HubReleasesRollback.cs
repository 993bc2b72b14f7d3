/*
 * Rolls a release install back on its contour. It reads the install record and refuses it unless
 * the status is phase1_done, failed or aborted and a snapshot is named. It then loads the release,
 * contour, server and project and looks up that snapshot, which must be ready. A server operation
 * record is opened with its log path. A script on the server's agent then stops the contour
 * services, restores each snapshot database and the files, writes the previous version into the
 * contour .env and starts the services again. On success the operation closes as succeeded, the
 * install becomes rolled_back and the contour's AppVersion returns to PrevAppVersion. If the
 * script fails, only the operation is closed as failed. Each stage reads Context fields that
 * earlier stages filled, so the stage order cannot change.
 */
using System;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Release;
using CRUD.Models.ReleaseInstall;
using CRUD.Models.Server;
using CRUD.Models.ServerOperation;
using CRUD.Models.Snapshot;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
	/// <summary>
	/// Откат установки релиза на sealed-контуре: базы контура — из снапшота, снятого установкой перед
	/// сменой версии (pre_install), приложение — на версию, что работала до установки (PrevAppVersion).
	/// Запись установки — rolled_back, contours.app_version — снова PrevAppVersion; журнал операции на агенте сервера.
	/// </summary>
	[Process("Hub.Releases.Rollback")]
	public class HubReleasesRollback : BaseTypedProcess<HubReleasesRollbackInitObject, HubReleasesRollbackContext, HubReleasesRollbackProcessResult>, IProcessScript
	{
		public HubReleasesRollback(JToken initObject, JObject session) : base(initObject, session)
		{
		}

		public override string Layer => "platform";

		public StartDefinition Start()
		{
			return new StartDefinition("Start")
			{
				GetNextStage = () => InstallGet
			};
		}

		/// <summary>
		/// Each rejection in InstallGet and SnapshotGet sets Error before routing here, so this end
		/// reports its specific code, such as InstallNotRollbackable or SnapshotMissing.
		/// </summary>
		public EndDefinition Failed()
		{
			return new EndDefinition("Failed")
			{
				GetData = stage => FailedResult(Error)
			};
		}

		/// <summary>
		/// RolledBackTo is PrevAppVersion from the install record read in InstallGet, the same
		/// value the script writes into .env and ContourVersionSet stores.
		/// </summary>
		public EndDefinition Success()
		{
			return new EndDefinition("Success")
			{
				GetData = stage => SuccessResult<HubReleasesRollbackProcessResult>(new HubReleasesRollbackProcessResult
				{
					InstallId = InitObject.InstallId,
					RolledBackTo = Context.Install.PrevAppVersion,
					OperationId = Context.OperationId
				})
			};
		}

		/// <summary>Запись установки: откатывается ли она и есть ли точка отката.</summary>
		public CRUDGet<ReleaseInstallEntity> InstallGet()
		{
			return new CRUDGet<ReleaseInstallEntity>("Получаем установку")
			{
				GetData = stage => new CRUDGetRequest
				{
					Id = InitObject.InstallId
				},
				GetNextStage = result =>
				{
					// Later stages read the install's ReleaseId, ContourId, SnapshotName and
					// PrevAppVersion from Context, so the record is kept here.
					Context.Install = result.Model;

					// Only these three statuses pass. An install that InstallRolledBack has
					// already marked rolled_back fails here with InstallNotRollbackable, so a
					// finished rollback cannot run twice on the same install.
					if (!new[] { "phase1_done", "failed", "aborted" }.Contains(Context.Install.Status))
					{
						Error = SALError.Create(HubReleasesRollbackErrors.InstallNotRollbackable,
							$"Установка #{InitObject.InstallId} в статусе {Context.Install.Status}: откатываются phase1_done, failed или aborted");

						return Failed;
					}

					// A null or an empty snapshot name both mean there is no rollback point, and
					// the process stops before anything on the contour is touched.
					if (string.IsNullOrEmpty(Context.Install.SnapshotName))
					{
						Error = SALError.Create(HubReleasesRollbackErrors.NoRollbackPoint,
							$"Установка #{InitObject.InstallId} не дошла до снапшота — точки отката нет");

						return Failed;
					}

					return ReleaseGet;
				},
				GetNextErrorStage = () =>
				{
					// Only a missing record becomes InstallNotFound; for any other error code the
					// stage returns null and leaves Error as it was.
					if (Error.Code == "EntityNotFound")
					{
						Error = SALError.Create(HubReleasesRollbackErrors.InstallNotFound, $"Установки #{InitObject.InstallId} нет");

						return Failed;
					}

					return null;
				}
			};
		}

		/// <summary>
		/// The release is loaded for its Version, which the operation summaries show as the version
		/// being rolled back from.
		/// </summary>
		public CRUDGet<ReleaseEntity> ReleaseGet()
		{
			return new CRUDGet<ReleaseEntity>("Получаем релиз")
			{
				GetData = stage => new CRUDGetRequest
				{
					Id = Context.Install.ReleaseId
				},
				GetNextStage = result =>
				{
					Context.Release = result.Model;

					return ContourGet;
				}
			};
		}

		/// <summary>
		/// The contour supplies ServerId and ProjectId for the next two lookups, and its Id for the
		/// snapshot filter and the final version patch.
		/// </summary>
		public CRUDGet<ContourEntity> ContourGet()
		{
			return new CRUDGet<ContourEntity>("Получаем контур")
			{
				GetData = stage => new CRUDGetRequest
				{
					Id = Context.Install.ContourId
				},
				GetNextStage = result =>
				{
					Context.Contour = result.Model;

					return ServerGet;
				}
			};
		}

		/// <summary>
		/// The server's Name later routes the script to that server's agent.
		/// </summary>
		public CRUDGet<ServerEntity> ServerGet()
		{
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

		public CRUDGet<ProjectEntity> ProjectGet()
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
					// For project 'shop' and contour 'test' the tag is 'shop-test'; it goes into
					// the log name and the error messages.
					Context.ContourTag = Context.Project.Name + "-" + Context.Contour.Name;

					return SnapshotGet;
				}
			};
		}

		/// <summary>Снапшот отката — тот, что сняла установка; годится только ready.</summary>
		public CRUDQuerySingle<SnapshotEntity> SnapshotGet()
		{
			// The snapshot is matched on both the contour id and the install's snapshot name, so a
			// snapshot with the same name on another contour is not picked.
			return new CRUDQuerySingle<SnapshotEntity>("Снапшот отката")
			{
				GetData = stage => new CRUDQuerySingleRequest
				{
					Filter = QB.Filter("And",
						QB.Condition("long", "ContourId", "Equal", Context.Contour.Id),
						QB.Condition("string", "Name", "Equal", Context.Install.SnapshotName)),
					Default = true
				},
				GetNextStage = result =>
				{
					Context.Snapshot = result.Model;

					// A null Model and any status other than ready both end in SnapshotMissing;
					// the message shows the status, or 'нет записи' when no record came back.
					if (Context.Snapshot == null || Context.Snapshot.Status != "ready")
					{
						Error = SALError.Create(HubReleasesRollbackErrors.SnapshotMissing,
							$"Снапшота {Context.Install.SnapshotName} контура {Context.ContourTag} нет или он не ready ({Context.Snapshot?.Status ?? "нет записи"})");

						return Failed;
					}

					return OperationAdd;
				}
			};
		}

		public CRUDAdd<ServerOperationEntity> OperationAdd()
		{
			// The operation starts as running and carries the process id taken from the session,
			// which links the journal entry to this run.
			return new CRUDAdd<ServerOperationEntity>("Журналируем откат")
			{
				GetData = stage => new ServerOperationEntity
				{
					ServerId = Context.Server.Id,
					ContourId = Context.Contour.Id,
					Type = "Release.Rollback",
					Status = "running",
					ProcessId = (long)Session["ProcessId"],
					Summary = $"{Context.Project.Name}/{Context.Contour.Name}: откат {Context.Release.Version} -> {Context.Install.PrevAppVersion} (снапшот {Context.Install.SnapshotName})"
				},
				GetNextStage = result =>
				{
					// The log name needs the operation id, so it is built only after the add
					// returns. With tag 'shop-test' and id 42 the name is 'rollback_shop-test_42'
					// and the file is '/var/lib/sal-agent/operations/rollback_shop-test_42.log'.
					Context.OperationId = result.Model.Id;
					Context.LogName = $"rollback_{Context.ContourTag}_{Context.OperationId}";
					Context.LogFile = $"/var/lib/sal-agent/operations/{Context.LogName}.log";

					return OperationLogFile;
				}
			};
		}

		/// <summary>Журнал знает свой лог до запуска — Hub.Servers.Operations.GetLog читает его и по ходу отката.</summary>
		public CRUDUpdate<ServerOperationEntity> OperationLogFile()
		{
			// Only LogFile is patched; status and summary stay as OperationAdd set them until the
			// script finishes.
			return new CRUDUpdate<ServerOperationEntity>("Лог операции")
			{
				GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
					.Set(x => x.LogFile, Context.LogFile),
				GetNextStage = result =>
				{
					return RollbackRun;
				}
			};
		}

		/// <summary>
		/// Откат на агенте сервера: хосты контура стоп → pg_restore --clean каждой базы снапшота → файлы →
		/// версия приложения в .env контура — прежняя → хосты вверх.
		/// </summary>
		public ScriptDefinition RollbackRun()
		{
			// Arguments are project, contour, snapshot name and target version; after shift 4,
			// each remaining argument is one database to restore. The snapshot directory must
			// exist under the contour directory or the script exits. The dev profile is added
			// unless CONTOUR_MODE is prod, plus one profile per comma-separated EXTRA_PROFILES
			// entry. Under set -euo pipefail the script stops at the first failing command. The
			// files directory is emptied and re-extracted only when files.tar.gz exists. Deleting
			// every CORE_VERSION line before appending one leaves exactly one in .env.
			return new ScriptDefinition("Откат на снапшот и прежнюю версию")
			{
				Script = @"set -euo pipefail
. /deploy/scripts/lib.sh
resolve_contour ""$1"" ""$2""
require_contour
load_env
ID=""$3""; VERSION=""$4""; shift 4
DEST=""$DIR/snapshots/$ID""
[ -d ""$DEST"" ] || { echo ""каталога $DEST нет — реестр разошёлся с диском"" >&2; exit 1; }
PROFILES=""""
[ ""${CONTOUR_MODE:-dev}"" = ""prod"" ] || PROFILES=""--profile dev""
for p in $(printf %s ""${EXTRA_PROFILES:-}"" | tr "","" "" ""); do PROFILES=""$PROFILES --profile $p""; done
SERVICES=""eltatix processhandler_back processhandler_front configurator""
dc $PROFILES stop $SERVICES
say ""хосты контура остановлены""
for DB in ""$@""; do
    docker exec -i ""$TAG-postgres"" pg_restore --clean --if-exists \
        -U ""$POSTGRES_USER"" -d ""$DB"" < ""$DEST/$DB.dump""
    say ""база $DB восстановлена из снапшота $ID""
done
if [ -f ""$DEST/files.tar.gz"" ]; then
    mkdir -p ""$DIR/data/files""
    find ""$DIR/data/files"" -mindepth 1 -delete
    tar -xzf ""$DEST/files.tar.gz"" -C ""$DIR/data/files""
    say ""файлы восстановлены из снапшота $ID""
fi
sed -i '/^CORE_VERSION=/d' ""$DIR/.env""
echo ""CORE_VERSION=$VERSION"" >> ""$DIR/.env""
dc $PROFILES up -d $SERVICES
say ""контур $TAG откачен на $VERSION (снапшот $ID)""",
				GetData = stage =>
				{
					// The script runs on the agent named after the contour's server.
					stage.CommandHandlerType = "Server.Agent";
					stage.CommandHandlerName = Context.Server.Name;

					// A snapshot with a non-empty Databases list restores those names; a null or
					// empty list falls back to app and auth. For Databases ['app'] the args are
					// project, contour, snapshot name, PrevAppVersion, 'app'.
					var databases = Context.Snapshot.Databases is { Count: > 0 }
						? Context.Snapshot.Databases.Select(x => (string)x).ToArray()
						: new[] { "app", "auth" };

					// LogName is the name built in OperationAdd, so its .log file in the agent's
					// operations directory is the path already stored in the journal; the script
					// may run for up to twenty minutes.
					return new
					{
						Args = new[] { Context.Project.Name, Context.Contour.Name, Context.Install.SnapshotName, Context.Install.PrevAppVersion }
							.Concat(databases).ToArray(),
						LogName = Context.LogName,
						Step = "RollbackRun",
						Timeout = "00:20:00"
					};
				},
				GetNextStage = () =>
				{
					Context.LogTail = (string)Result["LogTail"];

					return OperationSucceed;
				},
				GetNextErrorStage = () =>
				{
					// Any error from the script stage goes through OperationFailed, so the journal
					// entry is closed before the process ends in Failed.
					return OperationFailed;
				}
			};
		}

		/// <summary>
		/// The success path closes the operation first, then marks the install and finally the
		/// contour version, each patch stamping its own UtcNow.
		/// </summary>
		public CRUDUpdate<ServerOperationEntity> OperationSucceed()
		{
			return new CRUDUpdate<ServerOperationEntity>("Закрываем откат успехом")
			{
				GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
					.Set(x => x.Status, "succeeded")
					.Set(x => x.FinishedAt, DateTime.UtcNow),
				GetNextStage = result =>
				{
					return InstallRolledBack;
				}
			};
		}

		/// <summary>Откат не удался: журнал — failed, запись установки не трогаем (откат можно повторить).</summary>
		public CRUDUpdate<ServerOperationEntity> OperationFailed()
		{
			// The failure summary replaces the running one and appends Error?.Message, which gives
			// empty text when Error is null.
			return new CRUDUpdate<ServerOperationEntity>("Закрываем откат ошибкой")
			{
				GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
					.Set(x => x.Status, "failed")
					.Set(x => x.Summary, $"{Context.Project.Name}/{Context.Contour.Name}: откат {Context.Release.Version} -> {Context.Install.PrevAppVersion} не удался: {Error?.Message}")
					.Set(x => x.FinishedAt, DateTime.UtcNow),
				GetNextStage = result =>
				{
					return Failed;
				}
			};
		}

		/// <summary>
		/// Patched by InitObject.InstallId; the rolled_back status it sets is outside the list that
		/// InstallGet accepts.
		/// </summary>
		public CRUDUpdate<ReleaseInstallEntity> InstallRolledBack()
		{
			return new CRUDUpdate<ReleaseInstallEntity>("Установка откачена")
			{
				GetData = stage => CRUDPatch.Of<ReleaseInstallEntity>(InitObject.InstallId)
					.Set(x => x.Status, "rolled_back")
					.Set(x => x.FinishedAt, DateTime.UtcNow),
				GetNextStage = result =>
				{
					return ContourVersionSet;
				}
			};
		}

		/// <summary>Реестр: контур снова на версии до установки.</summary>
		public CRUDUpdate<ContourEntity> ContourVersionSet()
		{
			return new CRUDUpdate<ContourEntity>("Версия контура — прежняя")
			{
				GetData = stage => CRUDPatch.Of<ContourEntity>(Context.Contour.Id)
					.Set(x => x.AppVersion, Context.Install.PrevAppVersion)
					.Set(x => x.UpdatedAt, DateTime.UtcNow),
				GetNextStage = result =>
				{
					return Success;
				}
			};
		}
	}
}
