/*
 * Clones a contour onto its source's server as a chain of stages, each returning the next: load
 * the source contour, its server and project, resolve and validate the clone's parameters, open a
 * server-operation record, create the clone's contour record, pick or take a source snapshot,
 * bring the clone up with the source's certificates and env, restore the snapshot through the
 * server agent, and try to issue the clone's own certificate. All stages read and write one shared
 * Context, so the stage order is what guarantees each field is set before a later stage reads it.
 */
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Project;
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
    /// Клонирование контура: копия проекта на сервере источника — новый домен,
    /// сертификаты и env источника, опционально данные из снапшота источника;
    /// рабочий контур не задет. Шаг с данными — скриптом через агент сервера;
    /// журнал операций — «Операции сервера».
    /// </summary>
    [ProcessAttribute("Hub.Common.Contours.Clone")]
    public class HubCommonContoursClone : BaseTypedProcess<HubCommonContoursCloneInitObject, HubCommonContoursCloneContext, HubCommonContoursCloneProcessResult>, IProcessScript
    {
        public HubCommonContoursClone(
            JToken initObject,
            JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        #region Stages

        public StartDefinition Start()
        {
            // Entry point; the chain always begins by loading the source contour, since every
            // later stage reads Context.Source.
            var stage = new StartDefinition("Start")
            {
                GetNextStage = () => SourceGet
            };

            return stage;
        }

        public EndDefinition Failed()
        {
            // Terminal stage for every failure path; it returns whatever Error the failing stage
            // left or set, e.g. ContourNotFound from SourceGet or ModeInvalid from Validate.
            var stage = new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error),
            };

            return stage;
        }

        public EndDefinition Success()
        {
            // Reached only through OperationSucceed, so the operation record is already closed
            // when this result is built. SnapshotName stays null when Data is "none", and
            // AdminPasswordBlob comes from the Birth sub-process.
            var stage = new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubCommonContoursCloneProcessResult
                {
                    ContourId = Context.CloneContourId,
                    AdminPasswordBlob = Context.AdminPasswordBlob,
                    SnapshotName = Context.SnapshotName,
                    OperationId = Context.OperationId,
                })
            };

            return stage;
        }

        /// <summary>
        /// Контур-источник.
        /// </summary>
        public CRUDGet<ContourEntity> SourceGet()
        {
            var stage = new CRUDGet<ContourEntity>("Получаем источник")
            {
                GetData = stage => new CRUDGetRequest
                {
                    Id = InitObject.SourceContourId,
                },

                GetNextStage = result =>
                {
                    // Source supplies ServerId, ProjectId, Mode, Branch, AppVersion, Domain and
                    // Name to the stages that follow.
                    Context.Source = result.Model;

                    return ServerGet;
                },

                GetNextErrorStage = () =>
                {
                    // Only a missing entity is turned into a domain error that ends in Failed; no
                    // operation record exists yet, so there is nothing to close.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SALError.Create(
                            "ContourNotFound",
                            $"Контура-источника #{InitObject.SourceContourId} нет");

                        return Failed;
                    }

                    // Any other error code returns null rather than a stage, leaving the error as
                    // the engine received it.
                    return null;
                },
            };

            return stage;
        }

        /// <summary>Сервер источника: скрипт клона идёт через агент его сервера.</summary>
        public CRUDGet<ServerEntity> ServerGet()
        {
            // The server is needed both for the operation record's ServerId and for routing the
            // CopyData script to that server's agent by name.
            var stage = new CRUDGet<ServerEntity>("Получаем сервер")
            {
                GetData = stage => new CRUDGetRequest
                {
                    Id = Context.Source.ServerId,
                },

                GetNextStage = result =>
                {
                    Context.Server = result.Model;

                    return ProjectGet;
                },
            };

            return stage;
        }

        /// <summary>Проект источника: тег контура — «{project}-{name}».</summary>
        public CRUDGet<ProjectEntity> ProjectGet()
        {
            // The project's Name appears in the source tag passed to Birth, in the CopyData script
            // arguments and in every operation summary.
            var stage = new CRUDGet<ProjectEntity>("Получаем проект")
            {
                GetData = stage => new CRUDGetRequest
                {
                    Id = Context.Source.ProjectId,
                },

                GetNextStage = result =>
                {
                    Context.Project = result.Model;

                    return Validate;
                },
            };

            return stage;
        }

        /// <summary>
        /// Параметры клона: mode, ветка и версия — из задания, иначе наследуются
        /// от источника; проверяются режим, источник данных и ключ администратора.
        /// </summary>
        public TransformDefinition Validate()
        {
            var stage = new TransformDefinition("Считаем параметры клона")
            {
                GetNextStage = () =>
                {
                    // An empty or null Mode in the request falls back to the source's mode, so
                    // cloning a sealed source without Mode yields a sealed clone.
                    Context.Mode = string.IsNullOrEmpty(InitObject.Mode) ? Context.Source.Mode : InitObject.Mode;

                    // Only the two literal values pass; the comparison is case-sensitive, so
                    // "Dynamic" fails with ModeInvalid.
                    if (Context.Mode != "dynamic" && Context.Mode != "sealed")
                    {
                        Error = SALError.Create("ModeInvalid", $"Mode '{Context.Mode}' — допустимы dynamic | sealed");

                        return Failed;
                    }

                    // Branch and Version are inherited regardless of mode, so a request that
                    // switches mode must still supply the field the source lacks, as the next two
                    // checks enforce.
                    Context.Branch = string.IsNullOrEmpty(InitObject.Branch) ? Context.Source.Branch : InitObject.Branch;
                    Context.Version = string.IsNullOrEmpty(InitObject.Version) ? Context.Source.AppVersion : InitObject.Version;

                    // Example: a sealed source has no Branch; a request with Mode "dynamic" and no
                    // Branch resolves Branch to empty and stops here.
                    if (Context.Mode == "dynamic" && string.IsNullOrEmpty(Context.Branch))
                    {
                        Error = SALError.Create("BranchRequired", "Ветка не задана и у источника её нет (sealed): для dynamic-клона Branch обязателен");

                        return Failed;
                    }

                    if (Context.Mode == "sealed" && string.IsNullOrEmpty(Context.Version))
                    {
                        Error = SALError.Create("VersionRequired", "Версия не задана и у источника её нет (dynamic): для sealed-клона Version обязателен");

                        return Failed;
                    }

                    // Data is not defaulted: null or any value other than the three literals
                    // fails, unlike Mode, Branch and Version.
                    if (InitObject.Data != "snapshot" && InitObject.Data != "fresh" && InitObject.Data != "none")
                    {
                        Error = SALError.Create("DataInvalid", $"Data '{InitObject.Data}' — допустимы snapshot | fresh | none");

                        return Failed;
                    }

                    // The key is checked here, before any record is written, so a missing key
                    // leaves neither an operation nor a clone record behind.
                    if (string.IsNullOrEmpty(InitObject.AdminPubKey))
                    {
                        Error = SALError.Create("AdminPubKeyRequired", "Публичный ключ для пароля администратора обязателен (как у рождения)");

                        return Failed;
                    }

                    // The clone lives under the source's domain: Name "test" and source domain
                    // "shop.example.com" give "test.shop.example.com". CertRoute later counts the
                    // labels of this value.
                    Context.Domain = $"{InitObject.Name}.{Context.Source.Domain}";

                    return OperationAdd;
                }
            };

            return stage;
        }

        /// <summary>Операция в журнале сервера — с первого шага: упала на любом
        /// шаге — видна здесь. ContourId — источника.</summary>
        public CRUDAdd<ServerOperationEntity> OperationAdd()
        {
            // Opened before the clone record so that any later failure can be closed through
            // OperationFail; it points at the source contour because the clone has no id yet.
            // Session must hold ProcessId as a value castable to long, or building this entity
            // throws.
            var stage = new CRUDAdd<ServerOperationEntity>("Журналируем клонирование")
            {
                GetData = stage => new ServerOperationEntity
                {
                    ServerId = Context.Server.Id,
                    ContourId = Context.Source.Id,
                    Type = "Contour.Clone",
                    Status = "running",
                    ProcessId = (long)Session["ProcessId"],
                    Summary = $"{Context.Project.Name}/{Context.Source.Name} -> {InitObject.Name} ({Context.Mode}, {InitObject.Data})"
                },

                GetNextStage = result =>
                {
                    // Every later status change patches the record by this id, in OperationSucceed
                    // or OperationFail.
                    Context.OperationId = result.Model.Id;

                    return AddContour;
                },
            };

            return stage;
        }

        /// <summary>
        /// Запись клона через «Контуры.Добавить»; ошибка (занятый домен и любая
        /// другая) — операция закрывается failed, причина в Summary.
        /// </summary>
        public SubDefinition<HubCommonContoursAddInitObject, HubCommonContoursAddProcessResult> AddContour()
        {
            // Branch and AppVersion are passed only for the matching mode, so the record never
            // carries both; the values are the ones resolved in Validate, not the raw request
            // fields.
            var stage = new SubDefinition<HubCommonContoursAddInitObject, HubCommonContoursAddProcessResult>("Заводим запись клона")
            {
                GetData = stage => new HubCommonContoursAddInitObject
                {
                    ServerId = Context.Server.Id,
                    ProjectId = Context.Project.Id,
                    Name = InitObject.Name,
                    Domain = Context.Domain,
                    Mode = Context.Mode,
                    Branch = Context.Mode == "dynamic" ? Context.Branch : null,
                    AppVersion = Context.Mode == "sealed" ? Context.Version : null,
                },

                GetNextStage = result =>
                {
                    // Birth, CertIssue and the final result all address the clone by this id.
                    Context.CloneContourId = result.ContourId;

                    return RouteData;
                },

                GetNextErrorStage = () => OperationFail,
            };

            return stage;
        }

        /// <summary>
        /// Источник данных клона: без данных — сразу рождение; fresh — свежий
        /// снапшот источника; иначе — готовый снапшот источника.
        /// </summary>
        public TransformDefinition RouteData()
        {
            var stage = new TransformDefinition("Выбираем источник данных")
            {
                GetNextStage = () =>
                {
                    // With no data to pour no snapshot is needed, so the chain goes straight to
                    // Birth, and Birth then skips CopyData.
                    if (InitObject.Data == "none")
                    {
                        return Birth;
                    }

                    // "fresh" always takes a new snapshot; "snapshot" reuses the newest ready one
                    // and only falls back to taking one when none exists.
                    return InitObject.Data == "fresh" ? SnapshotCreate : SnapshotFind;
                }
            };

            return stage;
        }

        /// <summary>
        /// Рождение клона через «Контуры.Родить»: сертификаты и env наследуются
        /// от источника.
        /// </summary>
        public SubDefinition<HubCommonContoursCreateInitObject, HubCommonContoursCreateProcessResult> Birth()
        {
            var stage = new SubDefinition<HubCommonContoursCreateInitObject, HubCommonContoursCreateProcessResult>("Рождение клона")
            {
                GetData = stage =>
                {
                    // The tag is "{project}-{name}" of the source, e.g. project "shop" and source
                    // "main" give "shop-main"; both certificates and env are inherited from it.
                    var sourceTag = $"{Context.Project.Name}-{Context.Source.Name}";

                    return new HubCommonContoursCreateInitObject
                    {
                        ContourId = Context.CloneContourId,
                        AdminPubKey = InitObject.AdminPubKey,
                        InheritCertsFrom = sourceTag,
                        InheritEnvFrom = sourceTag,
                        WithHub = InitObject.WithHub,
                        Modules = InitObject.Modules,
                    };
                },

                GetNextStage = result =>
                {
                    // Kept in Context only so that Success can return it.
                    Context.AdminPasswordBlob = result.AdminPasswordBlob;

                    // Birth runs before data is restored on every path: for "none" it continues to
                    // certificates, otherwise to CopyData, whose script resolves the clone, loads
                    // its env and restores into the clone's postgres container.
                    return InitObject.Data == "none" ? CertRoute : CopyData;
                },
                GetNextErrorStage = () => OperationFail,
            };

            return stage;
        }

        /// <summary>
        /// Свой сертификат: DNS-01 Beget принимает домены не глубже 4 уровней;
        /// глубже — клон работает с унаследованным сертификатом.
        /// </summary>
        public TransformDefinition CertRoute()
        {
            var stage = new TransformDefinition("Выпускать ли свой сертификат")
            {
                GetNextStage = () =>
                {
                    // Split counts dot-separated labels: "test.shop.example.com" gives 4 and goes
                    // on to CertIssue, while "test.a.shop.example.com" gives 5 and skips it.
                    var levels = Context.Domain.Split('.').Length;

                    if (levels > 4)
                    {
                        // The note is not an error: the operation still closes as succeeded, with
                        // this text appended to its Summary.
                        Context.CertNote = $"свой сертификат не выпускался: {Context.Domain} — уровень {levels}, DNS-01 Beget принимает до {4}; hub./app./my. клона под унаследованным сертификатом не открываются";

                        return OperationSucceed;
                    }

                    return CertIssue;
                }
            };

            return stage;
        }

        public CRUDUpdate<ServerOperationEntity> OperationSucceed()
        {
            // Summary rebuilds the opening text and inserts the snapshot name before the closing
            // parenthesis, then appends CertNote, e.g. "shop/main -> test (dynamic, snapshot,
            // снапшот s1); <note>". LogFile is null when CopyData did not run.
            var stage = new CRUDUpdate<ServerOperationEntity>("Закрываем шаг успехом")
            {
                GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                    .Set(x => x.Status, "succeeded")
                    .Set(x => x.Summary, $"{Context.Project.Name}/{Context.Source.Name} -> {InitObject.Name} ({Context.Mode}, {InitObject.Data}"
                        + (Context.SnapshotName != null ? $", снапшот {Context.SnapshotName}" : "")
                        + ")" + (Context.CertNote != null ? $"; {Context.CertNote}" : ""))
                    .Set(x => x.LogFile, Context.LogFile)
                    .Set(x => x.FinishedAt, DateTime.UtcNow),

                GetNextStage = result => Success
            };

            return stage;
        }

        /// <summary>
        /// Сертификат своего домена; провал выпуска (CertIssueFailed) клон не
        /// валит — работает унаследованный от источника.
        /// </summary>
        public SubDefinition<HubCommonContoursCertInitObject, HubCommonContoursCertProcessResult> CertIssue()
        {
            // Only the clone's id is passed; on success the chain closes the operation without a
            // CertNote, so the Summary carries no certificate text.
            var stage = new SubDefinition<HubCommonContoursCertInitObject, HubCommonContoursCertProcessResult>("Выпускаем свой сертификат")
            {
                GetData = stage => new HubCommonContoursCertInitObject
                {
                    ContourId = Context.CloneContourId,
                },

                GetNextStage = result => OperationSucceed,

                GetNextErrorStage = () =>
                {
                    // Only CertIssueFailed is tolerated; any other error code from the sub-process
                    // closes the operation as failed.
                    if (Error.Code != "CertIssueFailed")
                    {
                        return OperationFail;
                    }

                    // Error.Message is captured into the note; the chain then continues to
                    // OperationSucceed and Success, neither of which reads Error.
                    Context.CertNote = $"свой сертификат не выпущен ({Error.Message}) — работает унаследованный от источника, перевыпуск кнопкой Certificate";

                    return OperationSucceed;
                },
            };

            return stage;
        }

        /// <summary>Наливка данных: остановить хосты клона → pg_restore --clean
        /// каждой базы → файлы → поднять → скопировать секреты auth (admin, gateway)
        /// от источника.</summary>
        public ScriptDefinition CopyData()
        {
            // The agent runs this with positional args: clone project and name, snapshot name,
            // source project and name, then database names. It resolves the source first to save
            // its snapshot directory and tag, then resolves the clone, which replaces DIR and TAG,
            // so that order must stay. After shift 5 only database names remain; each is restored
            // from "<db>.dump" with pg_restore --clean while the listed services are stopped. The
            // files archive, when present, replaces the clone's files directory. Admin and gateway
            // secrets are copied under umask 077 only when "auth" is among the databases.
            var stage = new ScriptDefinition("Наливаем данные из снапшота")
            {
                Script = @"set -euo pipefail
. /deploy/scripts/lib.sh
# Источник и клон на одном сервере: путь снапшота источника — конвенцией
resolve_contour ""$4"" ""$5""
SRC_DEST=""$DIR/snapshots/$3""
SRC_TAG=""$TAG""
resolve_contour ""$1"" ""$2""
require_contour
load_env
ID=""$3""; shift 5
[ -d ""$SRC_DEST"" ] || { echo ""каталога $SRC_DEST нет — реестр разошёлся с диском"" >&2; exit 1; }
PROFILES=""""
[ ""${CONTOUR_MODE:-dev}"" = ""prod"" ] || PROFILES=""--profile dev""
for p in $(printf %s ""${EXTRA_PROFILES:-}"" | tr "","" "" ""); do PROFILES=""$PROFILES --profile $p""; done
# crud-хоста в списке нет: CRUD несёт eltatix, сервис crud под своим профилем
# выключен — названный явно, он поднялся бы и ушёл в рестарты NoConfigForType (ЯК-2)
SERVICES=""eltatix processhandler_back processhandler_front auth""
dc $PROFILES stop $SERVICES
say ""хосты клона остановлены""
for DB in ""$@""; do
    docker exec -i ""$TAG-postgres"" pg_restore --clean --if-exists \
        -U ""$POSTGRES_USER"" -d ""$DB"" < ""$SRC_DEST/$DB.dump""
    say ""база $DB налита из снапшота $ID""
done
# Файлы модуля files: архив тома в снапшоте — описания (FileBinding)
# пришли с базой, без байтов ссылки были бы битыми. У клона без модуля том просто лежит
if [ -f ""$SRC_DEST/files.tar.gz"" ]; then
    mkdir -p ""$DIR/data/files""
    find ""$DIR/data/files"" -mindepth 1 -delete
    tar -xzf ""$SRC_DEST/files.tar.gz"" -C ""$DIR/data/files""
    say ""файлы налиты из снапшота $ID ($(du -sh ""$DIR/data/files"" | cut -f1))""
fi
dc $PROFILES up -d $SERVICES
say ""хосты клона запущены; учётки = учётки источника""
# Раз auth скопирован — учётки клона = учётки источника, значит и секреты
# агента (admin для Connect, gateway для канала платформы) берём от источника:
# посеянный при рождении gateway-ключ ПЕРЕТЁРТ данными auth — без копии секрета
# канал Server.Contour.Execute падает InvalidApiKey
case "" $* "" in *"" auth ""*)
    SEC_DIR=/var/lib/sal-agent/secrets
    OLD_UMASK=$(umask); umask 077
    for KIND in admin gateway; do
        if [ -f ""$SEC_DIR/contour-$SRC_TAG-$KIND"" ]; then
            cp ""$SEC_DIR/contour-$SRC_TAG-$KIND"" ""$SEC_DIR/contour-$TAG-$KIND""
            say ""секрет $KIND скопирован от источника (contour-$TAG-$KIND)""
        else
            say ""у источника нет секрета $KIND — доводка руками""
        fi
    done
    umask ""$OLD_UMASK""
;; esac",
                GetData = stage =>
                {
                    // Routes the script to the agent of the server loaded in ServerGet; the clone
                    // shares that server with the source, which the script relies on to read the
                    // source's snapshot directory.
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = Context.Server.Name;

                    // requestId embeds OperationId, so repeated clones with the same project and
                    // name get distinct ids; the timeout allows twenty minutes for the whole
                    // restore.
                    return new
                    {
                        // args: <dest-проект> <dest-имя> <снапшот> <src-проект> <src-имя> <db...> — резолв путей обеих сторон конвенцией
                        args = new[] { Context.Project.Name, InitObject.Name, Context.SnapshotName, Context.Project.Name, Context.Source.Name }
                            .Concat(Context.Databases).ToArray(),
                        requestId = $"clone_{Context.Project.Name}-{InitObject.Name}_{Context.OperationId}",
                        reportStage = "CopyData",
                        timeout = "00:20:00",
                    };
                },

                GetNextStage = () =>
                {
                    // Both values come from the script stage's Result; LogFile is later written to
                    // the operation record, while LogTail is only kept in Context.
                    Context.LogFile = (string)Result["LogFile"];
                    Context.LogTail = (string)Result["LogTail"];

                    // After the restore the clone goes through the same certificate decision as
                    // the no-data path.
                    return CertRoute;
                },
                GetNextErrorStage = () => OperationFail,
            };

            return stage;
        }

        /// <summary>Свежий снапшот источника для клона.</summary>
        public SubDefinition<HubCommonContoursSnapshotsCreateInitObject, HubCommonContoursSnapshotsCreateProcessResult> SnapshotCreate()
        {
            // Databases from the request are passed on as given; Kind "pre_clone" labels the
            // snapshot as taken for a clone.
            var stage = new SubDefinition<HubCommonContoursSnapshotsCreateInitObject, HubCommonContoursSnapshotsCreateProcessResult>("Снимаем снапшот источника")
            {
                GetData = stage => new HubCommonContoursSnapshotsCreateInitObject
                {
                    ContourId = Context.Source.Id,
                    Databases = InitObject.Databases,
                    Kind = "pre_clone",
                },

                GetNextStage = result =>
                {
                    Context.SnapshotName = result.SnapshotName;
                    // The list handed to CopyData defaults to "app" and "auth" when the request
                    // gives none or an empty list; having "auth" in it is what makes the script
                    // copy the source's secrets.
                    Context.Databases = InitObject.Databases is { Count: > 0 }
                        ? InitObject.Databases.Select(x => (string)x).ToArray()
                        : (string[])["app", "auth"];

                    // On both snapshot paths Birth comes after the snapshot, so a failed snapshot
                    // stops the chain before the clone is brought up.
                    return Birth;
                },
                GetNextErrorStage = () => OperationFail,
            };

            return stage;
        }

        /// <summary>Последний готовый снапшот источника: есть — наливается без
        /// нового снимка; нет — снимаем свежий.</summary>
        public CRUDQuery<SnapshotEntity> SnapshotFind()
        {
            // Filters to the source's snapshots with Status "ready" and takes one ordered by Name
            // descending, so "latest" means the highest Name in string order.
            var stage = new CRUDQuery<SnapshotEntity>("Ищем готовый снапшот")
            {
                GetData = stage => new CRUDQueryRequest
                {
                    Filter = QB.Filter("And",
                        QB.Condition("long", "ContourId", "Equal", Context.Source.Id),
                        QB.Condition("string", "Status", "Equal", "ready")),
                    OrderBy = new SAL.Schema.Filters.OrderBy
                    {
                        Name = "Name",
                        Desc = true
                    },
                    Limit = 1
                },

                GetNextStage = result =>
                {
                    var snapshot = result.Models.FirstOrDefault();

                    // Finding no ready snapshot is not an error: the chain falls back to taking a
                    // fresh one, as with Data "fresh".
                    if (snapshot == null)
                    {
                        return SnapshotCreate;
                    }

                    Context.SnapshotName = snapshot.Name;
                    // On this path the database list comes from the snapshot, not from the
                    // request, so InitObject.Databases is not used.
                    Context.Databases = snapshot.Databases.Select(x => (string)x).ToArray();

                    return Birth;
                },
                GetNextErrorStage = () => OperationFail,
            };

            return stage;
        }

        public CRUDUpdate<ServerOperationEntity> OperationFail()
        {
            // Reached from every failure after OperationAdd; Summary becomes the arrow text plus
            // Error.Message, without mode, data or snapshot, and no LogFile is written. The chain
            // then ends in Failed with the same Error.
            var stage = new CRUDUpdate<ServerOperationEntity>("Закрываем шаг ошибкой")
            {
                GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                    .Set(x => x.Status, "failed")
                    .Set(x => x.Summary, $"{Context.Project.Name}/{Context.Source.Name} -> {InitObject.Name}: {Error.Message}")
                    .Set(x => x.FinishedAt, DateTime.UtcNow),

                GetNextStage = result => Failed,
            };

            return stage;
        }

        #endregion
    }
}
