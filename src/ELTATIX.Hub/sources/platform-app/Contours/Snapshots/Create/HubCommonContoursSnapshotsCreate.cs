/*
 * Creates a database snapshot of one contour on its server and records it in the platform
 * registry. Stages run as a chain, each naming the next: the contour, its server and its project
 * are loaded, then names are prepared. A snapshot record ("creating") and a server-operation
 * journal entry ("running") are added next. An agent script then dumps the databases and the files
 * volume. The shared Context carries loaded entities, ids and the parsed size between stages.
 * After the dump, both records are closed as ready/succeeded, or as failed if the script errors.
 */
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;
using CRUD.Models.Snapshot;
using CRUD.Models.ServerOperation;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Common.Contours.Snapshots.Create")]
    public class HubCommonContoursSnapshotsCreate : BaseTypedProcess<HubCommonContoursSnapshotsCreateInitObject, HubCommonContoursSnapshotsCreateContext, HubCommonContoursSnapshotsCreateProcessResult>, IProcessScript
    {
        public HubCommonContoursSnapshotsCreate(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session)
            : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        /// <summary>
        /// Entry stage. Every later stage reads Context fields filled by the stages before it, so
        /// the chain order matters.
        /// </summary>
        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start");
            stage.GetNextStage = () => ContourGet;
            return stage;
        }

        public EndDefinition Failed()
        {
            var end = new EndDefinition("Failed");
            // Error is set either by the remapping stages below or, it appears, by the failing
            // stage itself.
            end.GetData = (stage) => FailedResult(Error);
            return end;
        }

        public EndDefinition Success()
        {
            var end = new EndDefinition("Success");
            // Hands back the ids and size collected in Context along the successful path.
            end.GetData = (stage) => SuccessResult(new HubCommonContoursSnapshotsCreateProcessResult
            {
                SnapshotId = Context.SnapshotId,
                SnapshotName = Context.SnapshotName,
                SizeBytes = Context.SizeBytes,
                OperationId = Context.OperationId,
            });
            return end;
        }

        public CRUDGet<ContourEntity> ContourGet()
        {
            var stage = new CRUDGet<ContourEntity>("Получаем контур");
            stage.GetData = (stage) => new CRUDGetRequest  
            {
                Id = InitObject.ContourId,
            };

            // Stores the contour because ServerGet and ProjectGet take their ids from its ServerId
            // and ProjectId.
            stage.GetNextStage = (result) =>
            {
                Context.Contour = result.Model;
                return ServerGet;
            };

            stage.GetNextErrorStage = () =>
            {
                if (Error.Code == "EntityNotFound") // меняем  ошибку на понятную
                {
                    Error = SALError.Create("ContourNotFound", $"Контура #{InitObject.ContourId} нет");
                    return Failed;
                }
                // Other error codes are not remapped and get no explicit next stage here.
                return null;
            };

            return stage;
        }

        public CRUDGet<ServerEntity> ServerGet()
        {
            var stage = new CRUDGet<ServerEntity>("Получаем сервер");
            // Depends on Context.Contour, set by ContourGet, which runs first.
            stage.GetData = (stage) => new CRUDGetRequest  
            {
                Id = Context.Contour.ServerId,
            };

            stage.GetNextStage = (result) =>
            {
                Context.Server = result.Model;
                return ProjectGet;
            };

            return stage;
        }

        public CRUDGet<ProjectEntity> ProjectGet()
        {
            var stage = new CRUDGet<ProjectEntity>("Получаем проект");
            stage.GetData = (stage) => new CRUDGetRequest  
            {
                Id = Context.Contour.ProjectId,
            };

            stage.GetNextStage = (result) =>
            {
                Context.Project = result.Model;
                return Prepare;
            };

            return stage;
        }

        public TransformDefinition Prepare()
        {
            var stage = new TransformDefinition("Готовим имя и состав");
            stage.GetNextStage = () =>
            {
                // Databases falls back to "app" and "auth" when none are given or the list is
                // empty. Example: a request with ["crm"] dumps only crm.
                Context.Databases = InitObject.Databases is { Count: > 0 }
                    ? InitObject.Databases.Select(x => (string)x).ToArray()
                    : new[] { "app", "auth" };
                // The script writes each dump to "$DEST/$DB.dump", so a slash would turn the name
                // into a subdirectory path. Null entries are not checked here.
                var invalid = Context.Databases.FirstOrDefault(x => x != null && x.Contains('/'));
                if (invalid != null)
                {
                    Error = SALError.Create("InvalidDatabaseName", $"Недопустимое имя базы: {invalid}");
                    return Failed;
                }
                // UTC timestamp to the second, in the yyyyMMdd-HHmmss form. It becomes both the
                // registry name and the snapshot directory name on the server.
                Context.SnapshotName = System.DateTime.UtcNow
                    .ToString("yyyyMMdd-HHmmss");
                return SnapshotAdd;
            };

            return stage;
        }

        public CRUDAdd<SnapshotEntity> SnapshotAdd()
        {
            var stage = new CRUDAdd<SnapshotEntity>("Регистрируем снапшот");
            // The record is added before any dump runs, so a failed dump still leaves a row that
            // SnapshotFail can mark. Kind defaults to "manual". CreatedBy is null when the session
            // has no AuthId.
            stage.GetData = (stage) => new SnapshotEntity  
            {
                ServerId = Context.Server.Id, 
                ProjectId = Context.Project.Id, 
                ContourId = Context.Contour.Id, 
                Name = Context.SnapshotName, 
                Databases = Newtonsoft.Json.Linq.JArray.FromObject(Context.Databases), 
                Status = "creating", 
                Kind = string.IsNullOrEmpty(InitObject.Kind) ? "manual" : InitObject.Kind, 
                CreatedBy = Session["AuthId"]?.ToString(), 
                CreatedAt = System.DateTime.UtcNow,
            };

            stage.GetNextStage = (result) =>
            {
                // SnapshotId is the key that SnapshotReady and SnapshotFail patch later.
                Context.SnapshotId = result.Model.Id ;
                return OperationAdd;
            };

            return stage;
        }

        public CRUDAdd<ServerOperationEntity> OperationAdd()
        {
            var stage = new CRUDAdd<ServerOperationEntity>("Журналируем шаг");
            // The summary lists the project, contour, name and databases. Example: "shop/dev:
            // <name> [app,auth]". OperationSucceed rewrites it with the size appended.
            stage.GetData = (stage) => new ServerOperationEntity  
            {
                ServerId = Context.Server.Id, 
                ContourId = Context.Contour.Id, 
                Type = "Snapshot.Create", 
                Status = "running", 
                ProcessId = (long)Session["ProcessId"],
                Summary = $"{Context.Project.Name}/{Context.Contour.Name}: {Context.SnapshotName} [{string.Join(",", Context.Databases)}]",
            };

            stage.GetNextStage = (result) =>
            {
                // OperationId is used in the agent CorrelationId and by both closing branches.
                Context.OperationId = result.Model.Id ;
                return Dump;
            };

            return stage;
        }

        public ScriptDefinition Dump()
        {
            var stage = new ScriptDefinition("Снимаем дамп");
            // Positional arguments are the project, the contour and the snapshot name. After
            // "shift 3", the remaining arguments are the databases. The final
            // "SNAPSHOT_SIZE=<bytes>" echo is the line the C# side parses back out of the log
            // tail.
            stage.Script = @". /deploy/scripts/lib.sh
resolve_contour ""$1"" ""$2""
require_contour
load_env
ID=""$3""; shift 3
DEST=""$DIR/snapshots/$ID""
mkdir -p ""$DEST""
TOTAL=0
DBS=""""
for DB in ""$@""; do
    docker exec ""$TAG-postgres"" pg_dump -Fc -U ""$POSTGRES_USER"" -d ""$DB"" > ""$DEST/$DB.dump""
    SIZE=$(stat -c%s ""$DEST/$DB.dump"")
    TOTAL=$((TOTAL + SIZE))
    [ -n ""$DBS"" ] && DBS=""$DBS,""
    DBS=""$DBS\""$DB\""""
    say ""база $DB: $SIZE байт""
done
# Том модуля files: описания файлов (FileBinding) — в базе, байты — здесь;
# без архива клон и восстановление получили бы битые ссылки. Пустой или нет тома — без архива
FILES=false
if [ -d ""$DIR/data/files"" ] && [ -n ""$(ls -A ""$DIR/data/files"" 2>/dev/null)"" ]; then
    tar -czf ""$DEST/files.tar.gz"" -C ""$DIR/data/files"" .
    SIZE=$(stat -c%s ""$DEST/files.tar.gz"")
    TOTAL=$((TOTAL + SIZE))
    FILES=true
    say ""файлы: $SIZE байт""
fi
# meta.json — автономность каталога: файлы читаемы и без реестра платформы
printf '{""Name"":""%s"",""CreatedAt"":""%s"",""Databases"":[%s],""Files"":%s,""SizeBytes"":%s}\n' \
    ""$ID"" ""$(date -u +%Y-%m-%dT%H:%M:%SZ)"" ""$DBS"" ""$FILES"" ""$TOTAL"" > ""$DEST/meta.json""
say ""снапшот $ID готов""
echo ""SNAPSHOT_SIZE=$TOTAL""";
            // The command is routed to the agent named after the contour's server.
            stage.GetData = (CommandData stage) =>
            {
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = Context.Server.Name;

                // Example: project "shop", contour "dev" and databases app,auth give
                // ["shop","dev",<name>,"app","auth"], matching $1..$3 and then "$@". With
                // OperationId 42, the CorrelationId is "snapshot_shop-dev_42". The timeout allows
                // 15 minutes for all dumps and the archive.
                return new
                {
                    Args = new[] { Context.Project.Name, Context.Contour.Name, Context.SnapshotName }
                        .Concat(Context.Databases).ToArray(),
                    CorrelationId = $"snapshot_{Context.Project.Name}-{Context.Contour.Name}_{Context.OperationId}",
                    CommandStatus = "Dump",
                    CommandTimeout = "00:15:00",
                };
            };

            stage.GetNextStage = () =>
            {
                Context.LogFile = (string)Result["LogFile"];
                Context.LogTail = (string)Result["LogTail"];
                // Only the tail of the log is searched, so the size line must appear within it.
                // Example: "SNAPSHOT_SIZE=1048576" becomes 1048576. Trim removes a trailing "\r"
                // or spaces. If no such line is found, the size is 0.
                var size = ((string)Result["LogTail"])
                    .Split('\n').FirstOrDefault(x => x.StartsWith("SNAPSHOT_SIZE="));
                Context.SizeBytes = size != null ? long.Parse(size.Substring("SNAPSHOT_SIZE=".Length).Trim()) : 0;
                return SnapshotReady;
            };

            // Every dump error takes the failure branch, which closes both records before the
            // process ends as Failed.
            stage.GetNextErrorStage = () =>
            {
                return SnapshotFail;
            };

            return stage;

        }

        public CRUDUpdate<SnapshotEntity> SnapshotFail()
        {
            var stage = new CRUDUpdate<SnapshotEntity>("Снапшот не создан");
            stage.GetData = (stage) =>
            {
                // The snapshot stays registered but is marked failed, and it is linked to the
                // journal entry that explains why.
                return CRUDPatch.Of<SnapshotEntity>(Context.SnapshotId)
                    .Set(x => x.Status, "failed")
                    .Set(x => x.OperationId, Context.OperationId);
            };

            stage.GetNextStage = (result) =>
            {
                return OperationFail;
            };

            return stage;
        }

        public CRUDUpdate<ServerOperationEntity> OperationFail()
        {
            var stage = new CRUDUpdate<ServerOperationEntity>("Закрываем шаг ошибкой");
            stage.GetData = (stage) =>
            {
                // FinishedAt is stamped here so the failed operation is closed rather than left
                // running.
                return CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                    .Set(x => x.Status, "failed")
                    .Set(x => x.FinishedAt, System.DateTime.UtcNow);
            };

            stage.GetNextStage = (result) =>
            {
                return Failed;
            };

            return stage;
        }

        public CRUDUpdate<SnapshotEntity> SnapshotReady()
        {
            var stage = new CRUDUpdate<SnapshotEntity>("Снапшот готов");
            stage.GetData = (stage) =>
            {
                // The size comes from the parsed script output, and the operation link ties the
                // snapshot to its log.
                return CRUDPatch.Of<SnapshotEntity>(Context.SnapshotId)
                    .Set(x => x.SizeBytes, Context.SizeBytes)
                    .Set(x => x.Status, "ready")
                    .Set(x => x.OperationId, Context.OperationId);
            };

            stage.GetNextStage = (result) =>
            {
                return OperationSucceed;
            };

            return stage;
        }

        public CRUDUpdate<ServerOperationEntity> OperationSucceed()
        {
            var stage = new CRUDUpdate<ServerOperationEntity>("Закрываем шаг успехом");
            stage.GetData = (stage) =>
            {
                // The LogFile path from the agent result is kept so the full dump log can be found
                // from the journal entry.
                return CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                    .Set(x => x.Status, "succeeded")
                    .Set(x => x.Summary, $"{Context.Project.Name}/{Context.Contour.Name}: {Context.SnapshotName} [{string.Join(",", Context.Databases)}] {Context.SizeBytes} байт")
                    .Set(x => x.LogFile, Context.LogFile)
                    .Set(x => x.FinishedAt, System.DateTime.UtcNow);
            };

            stage.GetNextStage = (result) =>
            {
                return Success;
            };

            return stage;
        }
    }
}
