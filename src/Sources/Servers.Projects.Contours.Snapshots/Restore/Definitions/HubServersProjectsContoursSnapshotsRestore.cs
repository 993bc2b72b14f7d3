using System;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.ServerOperation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Откат контура на снапшот: базы снапшота наливаются обратно (pg_restore --clean),
    /// файлы модуля files — из архива снапшота. Скриптом через агент сервера;
    /// журнал операций — «Операции сервера».
    /// </summary>
    [Process("Hub.Servers.Projects.Contours.Snapshots.Restore")]
	public class HubServersProjectsContoursSnapshotsRestore : BaseTypedProcess<HubServersProjectsContoursSnapshotsRestoreInitObject, HubServersProjectsContoursSnapshotsRestoreContext, HubServersProjectsContoursSnapshotsRestoreProcessResult>, IProcessScript
	{
	    public HubServersProjectsContoursSnapshotsRestore(JToken initObject, JObject session) : base(initObject, session)
		{
		}
	public override string Layer => "platform";
	    
        /// <summary>
        /// Stage order: snapshot, validation, contour, server, project, journal entry, log path,
        /// restore script, journal close. The contour status is never touched.
        /// </summary>
        public StartDefinition Start() // Стадия подготовки
        {
            var stage = new StartDefinition("Start")
            {
                GetNextStage = () => SnapshotGet
            };
            return stage;
        }
        
		public EndDefinition Failed ()  // Стадия с ошибкой
		{
            var stage = new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error)
            };
            return stage;
		}
		public EndDefinition Success ()  // Стадия с успешным завершением
		{
            var stage = new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubServersProjectsContoursSnapshotsRestoreProcessResult
				{
					SnapshotId = InitObject.SnapshotId,
					OperationId = Context.OperationId
				})
            };
            return stage;
		}
        
		public CRUDGet<CRUD.Models.Snapshot.SnapshotEntity> SnapshotGet() // Получение данных с использованием CRUD
		{
            var stage = new CRUDGet<CRUD.Models.Snapshot.SnapshotEntity>("Получаем снапшот")
            {
                GetData = stage =>
                    new CRUDGetRequest
                    {
                        Id = InitObject.SnapshotId
                    },
                GetNextStage = result =>
                {
                    Context.Snapshot = result.Model;
                    return Validate;
                }
            };
            stage.GetNextErrorStage = () =>
            {
                // Only a missing snapshot is translated. The other lookups pass errors through
                // unchanged.
                if (Error.Code == "EntityNotFound")
                {
                    Error = SALError.Create(
                        HubServersProjectsContoursSnapshotsRestoreErrors.SnapshotNotFound,
                        $"Снапшота #{InitObject.SnapshotId} нет");
                    return Failed;
                }
                return null;
            };

            return stage;
		}
		public TransformDefinition Validate() // Проверка снапшота и состава баз
		{
            var stage = new TransformDefinition("Проверяем снапшот")
            {
                GetNextStage = () =>
                {
                    // Only snapshots with status "ready" can be restored. Any other status stops
                    // the process before a journal entry exists.
                    if (Context.Snapshot.Status != "ready")
                    {
                        Error = SALError.Create(
                            HubServersProjectsContoursSnapshotsRestoreErrors.SnapshotNotReady,
                            $"Снапшот {Context.Snapshot.Name} не готов ({Context.Snapshot.Status})");
                        return Failed;
                    }
                    // Без списка — все базы снапшота
                    var inSnapshot = (Context.Snapshot.Databases ?? new JArray()).Select(x => (string)x).ToArray();
                    // A null or empty request list means every database in the snapshot. With
                    // snapshot [a,b], a request of [] gives [a,b], and a request of [c] fails.
                    Context.Databases = InitObject.Databases is { Count: > 0 }
                        ? InitObject.Databases.Select(x => (string)x).ToArray()
                        : inSnapshot;
                    // Only the first missing name is reported. Duplicates in the request are not
                    // removed.
                    var missing = Context.Databases.FirstOrDefault(x => !inSnapshot.Contains(x));
                    if (missing != null)
                    {
                        Error = SALError.Create(
                            HubServersProjectsContoursSnapshotsRestoreErrors.DatabaseNotInSnapshot,
                            $"Базы {missing} в снапшоте {Context.Snapshot.Name} нет (есть: {string.Join(", ", inSnapshot)})");
                        return Failed;
                    }
                    // All validation happens before any lookup or journal write, so a rejected
                    // request leaves no operation record.
                    return ContourGet;
                }
            };
            
			return stage;
		}
		public CRUDGet<CRUD.Models.Contour.ContourEntity> ContourGet() // Получение данных с использованием CRUD
		{
            // The contour, server and project are all taken from the snapshot, not from the
            // request.
            var stage = new CRUDGet<CRUD.Models.Contour.ContourEntity>("Получаем контур")
            {
                GetData = stage =>
                    new CRUDGetRequest
                    {
                        Id = Context.Snapshot.ContourId
                    },
                GetNextStage = result =>
                {
                    Context.Contour = result.Model;
                    return ServerGet;
                }
            };
            
			return stage;
		}
		public CRUDGet<CRUD.Models.Server.ServerEntity> ServerGet() // Получение данных с использованием CRUD
		{
            var stage = new CRUDGet<CRUD.Models.Server.ServerEntity>("Получаем сервер")
            {
                GetData = stage =>
                    new CRUDGetRequest
                    {
                        Id = Context.Snapshot.ServerId
                    },
                GetNextStage = result =>
                {
                    Context.Server = result.Model;
                    return ProjectGet;
                }
            };
            
			return stage;
		}
		public CRUDGet<CRUD.Models.Project.ProjectEntity> ProjectGet() // Получение данных с использованием CRUD
		{
            var stage = new CRUDGet<CRUD.Models.Project.ProjectEntity>("Получаем проект")
            {
                GetData = stage =>
                    new CRUDGetRequest
                    {
                        Id = Context.Snapshot.ProjectId
                    },
                GetNextStage = result =>
                {
                    Context.Project = result.Model;
                    return OperationAdd;
                }
            };
            
			return stage;
		}
		/// <summary>
		/// The journal entry is written before the script, so a failed restore can still be closed
		/// as failed.
		/// </summary>
		public CRUDAdd<ServerOperationEntity> OperationAdd() // Журнал операций сервера
		{
            var stage = new CRUDAdd<ServerOperationEntity>("Журналируем восстановление")
            {
                GetData = stage => new ServerOperationEntity
                {
                    ServerId = Context.Server.Id,
                    ContourId = Context.Contour.Id,
                    Type = "Snapshot.Restore",
                    Status = "running",
                    ProcessId = (long)Session["ProcessId"],
                    Summary = $"{Context.Project.Name}/{Context.Contour.Name}: откат на {Context.Snapshot.Name} [{string.Join(",", Context.Databases)}]"
                },
                GetNextStage = result =>
                {
                    Context.OperationId = result.Model.Id;
                    // Лог операции агент пишет в /var/lib/sal-agent/operations
                    Context.LogFile = $"/var/lib/sal-agent/operations/restore_{Context.Project.Name}-{Context.Contour.Name}_{Context.OperationId}.log";
                    return OperationLogFile;
                }
            };
            
			return stage;
		}
		public CRUDUpdate<ServerOperationEntity> OperationLogFile() // Путь лога в журнал
		{
            var stage = new CRUDUpdate<ServerOperationEntity>("Путь лога в журнал")
            {
                GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                    .Set(x => x.LogFile, Context.LogFile),
                GetNextStage = result => RestoreData
            };
            
			return stage;
		}
		public ScriptDefinition RestoreData() // Выполнение скрипта
		{
            // The script rejects an empty ID, one containing a slash, or one starting with "..".
            // It checks every dump before stopping the hosts. It wipes and re-extracts the files
            // only when files.tar.gz exists. With an empty database list it still stops and
            // restarts the hosts.
            var stage = new ScriptDefinition("Наливаем данные из снапшота")
            {
                Script =
@"set -euo pipefail
. /deploy/scripts/lib.sh
resolve_contour ""$1"" ""$2""
require_contour
load_env
ID=""$3""; shift 3
# Имя каталога — из реестра (валидировано процессом), но страховка от выхода
# из каталога снапшотов обязательна: откат перетирает базы
case ""$ID"" in
    """"|*/*|..*) echo ""недопустимое имя снапшота: '$ID'"" >&2; exit 1 ;;
esac
DEST=""$DIR/snapshots/$ID""
[ -d ""$DEST"" ] || { echo ""каталога $DEST нет — реестр разошёлся с диском"" >&2; exit 1; }
# Все дампы на месте — до остановки хостов: без них контур остался бы лежать
for DB in ""$@""; do
    [ -f ""$DEST/$DB.dump"" ] || { echo ""дампа $DB.dump в $DEST нет"" >&2; exit 1; }
done
PROFILES=""""
[ ""${CONTOUR_MODE:-dev}"" = ""prod"" ] || PROFILES=""--profile dev""
for p in $(printf %s ""${EXTRA_PROFILES:-}"" | tr "","" "" ""); do PROFILES=""$PROFILES --profile $p""; done
# Хосты — те же, что при наливке клона: crud-хоста в списке нет, CRUD несёт eltatix
SERVICES=""eltatix processhandler_back processhandler_front auth""
dc $PROFILES stop $SERVICES
say ""хосты контура остановлены""
for DB in ""$@""; do
    docker exec -i ""$TAG-postgres"" pg_restore --clean --if-exists \
        -U ""$POSTGRES_USER"" -d ""$DB"" < ""$DEST/$DB.dump""
    say ""база $DB восстановлена из снапшота $ID""
done
# Файлы модуля files: описания (FileBinding) вернулись с базой —
# байты из архива снапшота, иначе ссылки битые
if [ -f ""$DEST/files.tar.gz"" ]; then
    mkdir -p ""$DIR/data/files""
    find ""$DIR/data/files"" -mindepth 1 -delete
    tar -xzf ""$DEST/files.tar.gz"" -C ""$DIR/data/files""
    say ""файлы восстановлены из снапшота $ID ($(du -sh ""$DIR/data/files"" | cut -f1))""
fi
dc $PROFILES up -d $SERVICES
say ""хосты контура запущены; контур на снапшоте $ID"""                ,
                GetData = stage =>
                {
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = Context.Server.Name;
                    // Positional order matters: $1 is the project, $2 the contour, $3 the snapshot
                    // name, and after "shift 3" the rest are databases. For example:
                    // ["shop","dev","snap1","main","auth"].
                    return new
                    {
                        Args = new[] { Context.Project.Name, Context.Contour.Name, Context.Snapshot.Name }
                            .Concat(Context.Databases).ToArray(),
                        LogName = System.IO.Path.GetFileNameWithoutExtension(Context.LogFile),
                        Step = nameof(RestoreData),
                        Timeout = "00:20:00"
                    };
                },
                GetNextStage = () =>
                {
                    // Only the success path keeps LogTail. The result returns just SnapshotId and
                    // OperationId.
                    Context.LogTail = (string)Result["LogTail"];
                    return OperationSucceed;
                },
                GetNextErrorStage = () => OperationFail
            };
            
			return stage;
		}
		public CRUDUpdate<ServerOperationEntity> OperationSucceed() // Закрываем журнал успехом
		{
            var stage = new CRUDUpdate<ServerOperationEntity>("Закрываем журнал успехом")
            {
                GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                    .Set(x => x.Status, "succeeded")
                    .Set(x => x.Summary, $"{Context.Project.Name}/{Context.Contour.Name}: контур на снапшоте {Context.Snapshot.Name} [{string.Join(",", Context.Databases)}]")
                    .Set(x => x.FinishedAt, DateTime.UtcNow),
                GetNextStage = result => Success
            };
            
			return stage;
		}
		public CRUDUpdate<ServerOperationEntity> OperationFail() // Закрываем журнал ошибкой
		{
            var stage = new CRUDUpdate<ServerOperationEntity>("Закрываем журнал ошибкой")
            {
                GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                    .Set(x => x.Status, "failed")
                    .Set(x => x.Summary, $"{Context.Project.Name}/{Context.Contour.Name}: откат на {Context.Snapshot.Name} — {Error?.Message}")
                    .Set(x => x.FinishedAt, DateTime.UtcNow),
                GetNextStage = result => Failed
            };
            
			return stage;
		}
    }
}
