/*
 * Runs a staged process that creates a contour on its server. It loads the contour, its server and
 * its project, and stops if an operation of the same type for that contour is still marked
 * running. It then collects the project's layers, builds the positional birth arguments and the
 * module queue, and records a server operation whose id goes into the agent log name. Three kinds
 * of agent script follow in order: the birth script once, the module script once per queued
 * module, then the nginx registration. Stages share data only through Context, so each stage
 * depends on fields set by earlier stages. A failure in any of the three script stages goes to
 * OperationFail, which closes the operation before the process ends in Failed.
 */
using System;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Layer;
using CRUD.Models.Project;
using CRUD.Models.ProjectLayer;
using CRUD.Models.Server;
using CRUD.Models.ServerOperation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Рождение контура на его сервере: каталог контура, среда (.env) — от источника
    /// или из шаблона, сертификаты — от источника или временные, пароль администратора;
    /// затем модули по очереди (профили compose) и регистрация во входном nginx.
    /// Каждый шаг — скриптом через агент сервера; журнал операций — «Операции сервера».
    /// </summary>
    [Process("Hub.Common.Contours.Create")]
    public class HubCommonContoursCreate : BaseTypedProcess<HubCommonContoursCreateInitObject, HubCommonContoursCreateContext, HubCommonContoursCreateProcessResult>, IProcessScript
    {
        public HubCommonContoursCreate(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start");
            stage.GetNextStage = () => ContourGet;
            return stage;
        }

        /// <summary>
        /// Returns whatever Error the routing stage set, such as ContourNotFound or
        /// ContourBirthInFlight.
        /// </summary>
        public EndDefinition Failed()
        {
            var end = new EndDefinition("Failed");
            end.GetData = (stage) => FailedResult(Error);
            return end;
        }

        /// <summary>
        /// AdminPasswordBlob is null when the birth log had no blob line, for example when no
        /// public key was sent.
        /// </summary>
        public EndDefinition Success()
        {
            var end = new EndDefinition("Success");
            end.GetData = (stage) => SuccessResult(new HubCommonContoursCreateProcessResult
            {
                OperationId = Context.OperationId,
                AdminPasswordBlob = Context.AdminPasswordBlob,
                LogName = Context.LogName,
            });
            return end;
        }

        /// <summary>
        /// The contour's ServerId and ProjectId drive the next two loads, and its Mode, Domain,
        /// AppVersion and Branch feed Prepare.
        /// </summary>
        public CRUDGet<ContourEntity> ContourGet()
        {
            var stage = new CRUDGet<ContourEntity>("Получаем контур");
            stage.GetData = (stage) => new CRUDGetRequest
            {
                Id = InitObject.ContourId,
            };

            stage.GetNextStage = (result) =>
            {
                Context.Contour = result.Model;
                return ServerGet;
            };

            // Only a not-found error is turned into ContourNotFound and routed to Failed. Any
            // other error returns null, so this stage picks no next stage for it.
            stage.GetNextErrorStage = () =>
            {
                if (Error.Code == "EntityNotFound")
                {
                    Error = SALError.Create(HubCommonContoursCreateErrors.ContourNotFound, $"Контура #{InitObject.ContourId} нет");
                    return Failed;
                }
                return null;
            };

            return stage;
        }

        /// <summary>
        /// The server's Id goes on the operation record. Its Name is the agent handler name for
        /// every script stage.
        /// </summary>
        public CRUDGet<ServerEntity> ServerGet()
        {
            var stage = new CRUDGet<ServerEntity>("Получаем сервер");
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

        /// <summary>
        /// The project name is the first birth argument, and it appears in the log name and in
        /// every operation summary.
        /// </summary>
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
                return BirthInFlight;
            };

            return stage;
        }

        /// <summary>
        /// Второе рождение поверх идущего перетёрло бы каталог и среду контура:
        /// идущее видно по незакрытой операции рождения в журнале.
        /// </summary>
        public CRUDQuery<ServerOperationEntity> BirthInFlight()
        {
            // Limit 1 is enough because only existence matters. OperationAdd writes this same
            // ContourId/Type/Status triple, so an operation left in running status blocks later
            // runs for that contour until it is closed.
            var stage = new CRUDQuery<ServerOperationEntity>("Рождение уже идёт?");
            stage.GetData = (stage) => new CRUDQueryRequest
            {
                Filter = QB.Filter("And",
                    QB.Condition("long", "ContourId", "Equal", Context.Contour.Id),
                    QB.Condition("string", "Type", "Equal", "Contour.Create"),
                    QB.Condition("string", "Status", "Equal", "running")),
                Limit = 1
            };

            stage.GetNextStage = (result) =>
            {
                // Only the first match is reported, and its id goes into the error message.
                var running = result.Models.FirstOrDefault();
                if (running != null)
                {
                    Error = SALError.Create(HubCommonContoursCreateErrors.ContourBirthInFlight,
                        $"Рождение контура {Context.Project.Name}/{Context.Contour.Name} уже идёт — операция #{running.Id}");
                    return Failed;
                }
                return ProjectLayersGet;
            };

            return stage;
        }

        /// <summary>Слои проекта — каталог, из которого контур тянет свою ветку или версию.</summary>
        public CRUDQuery<ProjectLayerEntity> ProjectLayersGet()
        {
            // Only the layer ids are kept here. The layer entities themselves come from LayersGet.
            var stage = new CRUDQuery<ProjectLayerEntity>("Слои проекта");
            stage.GetData = (stage) => new CRUDQueryRequest
            {
                Filter = QB.Filter("And",
                    QB.Condition("long", "ProjectId", "Equal", Context.Project.Id)),
            };

            stage.GetNextStage = (result) =>
            {
                Context.LayerIds = result.Models.Select(x => x.LayerId).ToArray();
                // When the project has no layers, LayersGet is skipped and Layers is set to an
                // empty array, because Prepare reads Layers.Length and Layers.Select.
                if (Context.LayerIds.Length == 0)
                {
                    Context.Layers = [];
                    return Prepare;
                }
                return LayersGet;
            };

            return stage;
        }

        public CRUDGetList<LayerEntity> LayersGet()
        {
            // Ids are boxed to object because the list request takes object ids. The returned
            // layers feed both the catalog summary and the trailing name=repo birth arguments.
            var stage = new CRUDGetList<LayerEntity>("Получаем слои");
            stage.GetData = (stage) => new CRUDGetListRequest
            {
                Ids = Context.LayerIds.Cast<object>().ToArray(),
            };

            stage.GetNextStage = (result) =>
            {
                Context.Layers = result.Models;
                return Prepare;
            };

            return stage;
        }

        /// <summary>
        /// Аргументы рождения и очередь модулей. Модули — позиционные имена module_name;
        /// пусто — дефолтная цепочка: каркас (vpn_server, admin_gate, user_gate)
        /// + overlays: hub при WithHub, files.
        /// </summary>
        public TransformDefinition Prepare()
        {
            var stage = new TransformDefinition("Готовим рождение");
            stage.GetNextStage = () =>
            {
                // For layers named core and ui the summary is "core, ui". With no layers it is the
                // fixed no-layers text. The same text appears in the running and succeeded
                // summaries.
                Context.CatalogSummary = Context.Layers.Length == 0
                    ? "слоёв нет"
                    : string.Join(", ", Context.Layers.Select(x => x.Name));
                // Explicit Modules are used exactly as given, keeping their order and any
                // duplicates. A null or empty array selects the default chain. With WithHub the
                // default is vpn_server, admin_gate, user_gate, hub, files (five steps); without
                // it, four steps.
                Context.ModuleQueue = InitObject.Modules is { Length: > 0 }
                    ? InitObject.Modules
                    : new[] { "vpn_server", "admin_gate", "user_gate" }
                        .Concat(InitObject.WithHub ? new[] { "hub" } : [])
                        .Concat(new[] { "files" }).ToArray();
                // sealed — prod-контур на версии, dynamic — dev-контур на ветке
                var sealedMode = Context.Contour.Mode == "sealed";
                // The birth script reads the first seven entries as $1..$7 and shifts them off.
                // Each remaining name=repo pair becomes part of LAYERS. A null inherit source
                // becomes an empty string, which the script's -n tests treat as "not given".
                // Example: project p, contour c, sealed, version 1.2, one layer core → p, c,
                // domain, prod, 1.2, "", "", core=repo.
                Context.BirthArgs = new[]
                {
                    Context.Project.Name,
                    Context.Contour.Name,
                    Context.Contour.Domain,
                    sealedMode ? "prod" : "dev",
                    sealedMode ? Context.Contour.AppVersion : Context.Contour.Branch,
                    InitObject.InheritCertsFrom ?? "",
                    InitObject.InheritEnvFrom ?? "",
                }
                    .Concat(Context.Layers.Select(x => $"{x.Name}={x.Repo}"))
                    .ToArray();
                return OperationAdd;
            };

            return stage;
        }

        public CRUDAdd<ServerOperationEntity> OperationAdd()
        {
            // The operation is recorded as running before any script runs. This is the record
            // BirthInFlight looks for. ProcessId is cast straight from the session to long.
            var stage = new CRUDAdd<ServerOperationEntity>("Журналируем рождение");
            stage.GetData = (stage) => new ServerOperationEntity
            {
                ServerId = Context.Server.Id,
                ContourId = Context.Contour.Id,
                Type = "Contour.Create",
                Status = "running",
                ProcessId = (long)Session["ProcessId"],
                Summary = $"{Context.Project.Name}/{Context.Contour.Name} — рождение ({Context.Contour.Mode}; слои: {Context.CatalogSummary}; модули: {string.Join(",", Context.ModuleQueue)})",
            };

            stage.GetNextStage = (result) =>
            {
                Context.OperationId = result.Model.Id;
                // Project p, contour c and operation 42 give create_p-c_42. Every script stage
                // passes this same LogName, and OperationLogFile stores the path built from it.
                Context.LogName = $"create_{Context.Project.Name}-{Context.Contour.Name}_{Context.OperationId}";
                return OperationLogFile;
            };

            return stage;
        }

        public CRUDUpdate<ServerOperationEntity> OperationLogFile()
        {
            // Лог операции агент пишет в /var/lib/sal-agent/operations
            var stage = new CRUDUpdate<ServerOperationEntity>("Путь лога в журнал");
            // Runs after OperationAdd because the patch targets the OperationId and uses the
            // LogName that OperationAdd set.
            stage.GetData = (stage) => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                .Set(x => x.LogFile, $"/var/lib/sal-agent/operations/{Context.LogName}.log");
            stage.GetNextStage = (result) => Birth;
            return stage;
        }

        /// <summary>
        /// Каталог контура, его среда, сертификаты и пароль администратора.
        /// Открытый ключ администратора — на stdin скрипта.
        /// </summary>
        public ScriptDefinition Birth()
        {
            // The script relies on resolve_contour to set DIR, TAG and PROJECT. set_env removes
            // any existing KEY= line and appends the new value through a temp file created under
            // umask 077, so each key ends up once in .env with its last value.
            var stage = new ScriptDefinition("Рождаем каталог контура");
            // from_dir strips the "$PROJECT-" prefix from a source tag and resolves that contour
            // in a subshell, so the current DIR is not overwritten; tag p-main resolves p/main.
            // With ENV_FROM set, the source .env must exist. Without it, CONTOUR_ENV_TEMPLATE must
            // exist, or the script dies. Certificates not inherited are generated only when
            // fullchain.pem is absent. The password goes into .env and the agent secret file, and,
            // when stdin holds a key, out as an encrypted ADMIN_PASSWORD_BLOB line.
            stage.Script = @"set -euo pipefail
. /deploy/scripts/lib.sh
resolve_contour ""$1"" ""$2""
DOMAIN=""$3""; MODE=""$4""; REF=""$5""; CERTS_FROM=""$6""; ENV_FROM=""$7""; shift 7
# Источник наследования — тег «{проект}-{контур}» того же проекта на этом же сервере:
# каталог — конвенцией, как у наливки клона
from_dir() { ( resolve_contour ""$PROJECT"" ""${1#""$PROJECT""-}""; echo ""$DIR"" ) }
set_env() {
    ( umask 077; : > ""$DIR/.env.new"" )
    grep -v ""^$1="" ""$DIR/.env"" > ""$DIR/.env.new"" || true
    echo ""$1=$2"" >> ""$DIR/.env.new""
    mv ""$DIR/.env.new"" ""$DIR/.env""
}
mkdir -p ""$DIR/certs"" ""$DIR/data"" ""$DIR/snapshots""
# Среда: .env источника или дефолтный шаблон CONTOUR_ENV_TEMPLATE; своё — поверх
if [ -n ""$ENV_FROM"" ]; then
    SRC=$(from_dir ""$ENV_FROM"")
    [ -f ""$SRC/.env"" ] || die ""у $ENV_FROM нет .env — среду наследовать не из чего""
    cp ""$SRC/.env"" ""$DIR/.env""
    say ""среда унаследована от $ENV_FROM""
else
    [ -f ""${CONTOUR_ENV_TEMPLATE:-}"" ] || die ""шаблона среды CONTOUR_ENV_TEMPLATE нет""
    cp ""$CONTOUR_ENV_TEMPLATE"" ""$DIR/.env""
    say ""среда из шаблона $CONTOUR_ENV_TEMPLATE""
fi
chmod 600 ""$DIR/.env""
set_env DOMAIN ""$DOMAIN""
# Без SERVER_NAME валится интерполяция compose
set_env SERVER_NAME ""$(hostname)""
set_env CONTOUR_MODE ""$MODE""
case ""$MODE"" in
    prod) set_env CORE_VERSION ""$REF"" ;;
    *)    set_env BRANCH ""$REF"" ;;
esac
# Модули включают свои профили сами — шагами после рождения
set_env EXTRA_PROFILES """"
LAYERS=$(IFS=,; printf %s ""$*"")
set_env LAYERS ""$LAYERS""
say ""среда: $DOMAIN, $MODE на $REF, слои: ${LAYERS:-нет}""
# Сертификаты: источника (wildcard родителя) или временный самоподписанный —
# до своего выпуска (Certificate)
if [ -n ""$CERTS_FROM"" ]; then
    SRC=$(from_dir ""$CERTS_FROM"")
    cp ""$SRC/certs/fullchain.pem"" ""$SRC/certs/privkey.pem"" ""$DIR/certs/""
    say ""сертификаты унаследованы от $CERTS_FROM""
elif [ ! -f ""$DIR/certs/fullchain.pem"" ]; then
    openssl req -x509 -nodes -newkey rsa:2048 -days 30 -subj ""/CN=$DOMAIN"" \
        -keyout ""$DIR/certs/privkey.pem"" -out ""$DIR/certs/fullchain.pem"" 2>/dev/null
    say ""временный самоподписанный сертификат $DOMAIN — до выпуска своего""
fi
# Пароль администратора: в среду auth (первый старт заводит учётку), в секрет
# агента (admin для Connect) и блобом, закрытым открытым ключом, — в ответ
SEC_DIR=/var/lib/sal-agent/secrets
mkdir -p ""$SEC_DIR""
ADMIN_PASSWORD=$(openssl rand -base64 24 | tr -d '/+=')
set_env AUTH_ADMIN_PASSWORD ""$ADMIN_PASSWORD""
OLD_UMASK=$(umask); umask 077
printf '{""Login"":""admin"",""Password"":""%s""}' ""$ADMIN_PASSWORD"" > ""$SEC_DIR/contour-$TAG-admin""
GNUPGHOME=$(mktemp -d); export GNUPGHOME
cat > ""$GNUPGHOME/admin.asc""
umask ""$OLD_UMASK""
if [ -s ""$GNUPGHOME/admin.asc"" ]; then
    BLOB=$(printf %s ""$ADMIN_PASSWORD"" | gpg --batch --quiet --trust-model always \
        --recipient-file ""$GNUPGHOME/admin.asc"" --encrypt | base64 -w0)
    rm -rf ""$GNUPGHOME""
    say ""пароль администратора задан, блоб закрыт открытым ключом""
    echo ""ADMIN_PASSWORD_BLOB=$BLOB""
else
    rm -rf ""$GNUPGHOME""
    say ""открытого ключа нет — пароль администратора только в секрете contour-$TAG-admin""
fi";
            // The public key is sent as stdin. An empty Input leaves admin.asc empty, so the
            // script skips encryption and keeps the password only in the agent secret file.
            stage.GetData = (CommandData stage) =>
            {
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = Context.Server.Name;

                return new
                {
                    Args = Context.BirthArgs,
                    Input = InitObject.AdminPubKey ?? "",
                    LogName = Context.LogName,
                    Step = "Birth",
                    Timeout = "00:05:00",
                };
            };

            stage.GetNextStage = () =>
            {
                // Only the first line that starts with the marker is used. The prefix is stripped
                // and the rest trimmed. With no such line the blob stays null and the process
                // still continues to the modules.
                var blob = ((string)Result["LogTail"])
                    .Split('\n').FirstOrDefault(x => x.StartsWith("ADMIN_PASSWORD_BLOB="));
                Context.AdminPasswordBlob = blob?.Substring("ADMIN_PASSWORD_BLOB=".Length).Trim();
                return ModuleNext;
            };

            // CurrentModule is still null at this point, so the failure summary names no module.
            stage.GetNextErrorStage = () => OperationFail;

            return stage;
        }

        /// <summary>Следующий модуль из очереди; очередь пуста — во входной nginx.</summary>
        public TransformDefinition ModuleNext()
        {
            // Each pass pops the head of the queue. Five queued modules give five ModuleUp runs
            // and then NginxRegister. CurrentModule is cleared first, so a failed nginx step does
            // not blame the last module.
            var stage = new TransformDefinition("Следующий модуль");
            stage.GetNextStage = () =>
            {
                if (Context.ModuleQueue.Length == 0)
                {
                    Context.CurrentModule = null;
                    return NginxRegister;
                }
                Context.CurrentModule = Context.ModuleQueue[0];
                Context.ModuleQueue = Context.ModuleQueue.Skip(1).ToArray();
                return ModuleUp;
            };

            return stage;
        }

        /// <summary>
        /// Модуль — профиль compose контура: в EXTRA_PROFILES его .env (с ним сервисы
        /// модуля видят запуск, остановка, обновления и удаление), затем подъём.
        /// </summary>
        public ScriptDefinition ModuleUp()
        {
            // The list is wrapped in commas before matching, so ",a,b," matches ",a," but "hub"
            // cannot match inside a longer name. Birth leaves EXTRA_PROFILES empty, so after two
            // modules it reads "vpn_server,admin_gate". Each run passes --profile dev outside prod
            // plus every listed profile to dc, so each step repeats up -d for the earlier modules
            // as well.
            var stage = new ScriptDefinition("Поднимаем модуль");
            stage.Script = @"set -euo pipefail
. /deploy/scripts/lib.sh
resolve_contour ""$1"" ""$2""
require_contour
load_env
MODULE=""$3""
case "",${EXTRA_PROFILES:-},"" in
    *"",$MODULE,""*) ;;
    *)
        EXTRA_PROFILES=""${EXTRA_PROFILES:+$EXTRA_PROFILES,}$MODULE""
        ( umask 077; : > ""$DIR/.env.new"" )
        grep -v '^EXTRA_PROFILES=' ""$DIR/.env"" > ""$DIR/.env.new"" || true
        echo ""EXTRA_PROFILES=$EXTRA_PROFILES"" >> ""$DIR/.env.new""
        mv ""$DIR/.env.new"" ""$DIR/.env""
        ;;
esac
# Том модуля files: байты файлов — здесь, их архивируют снапшоты
[ ""$MODULE"" != ""files"" ] || mkdir -p ""$DIR/data/files""
PROFILES=""""
[ ""${CONTOUR_MODE:-dev}"" = ""prod"" ] || PROFILES=""--profile dev""
for p in $(printf %s ""$EXTRA_PROFILES"" | tr "","" "" ""); do PROFILES=""$PROFILES --profile $p""; done
# shellcheck disable=SC2086
dc $PROFILES up -d
say ""модуль $MODULE поднят""";
            // The step name carries the module, so each module's step is labelled separately in
            // the shared log. Each module gets ten minutes.
            stage.GetData = (CommandData stage) =>
            {
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = Context.Server.Name;

                return new
                {
                    Args = new[] { Context.Project.Name, Context.Contour.Name, Context.CurrentModule },
                    LogName = Context.LogName,
                    Step = $"Module {Context.CurrentModule}",
                    Timeout = "00:10:00",
                };
            };

            // On success the loop returns to ModuleNext. On failure the remaining queue is not
            // run, and OperationFail names CurrentModule.
            stage.GetNextStage = () => ModuleNext;
            stage.GetNextErrorStage = () => OperationFail;

            return stage;
        }

        /// <summary>Домен контура и его поддомены — на nginx контура через входной nginx сервера.</summary>
        public ScriptDefinition NginxRegister()
        {
            // The map file is named after TAG and rewritten whole, so a rerun replaces the entry
            // rather than adding another. A failed network connect or reload does not fail the
            // step: the connect error is ignored, and a failed reload only logs a message.
            var stage = new ScriptDefinition("Регистрируем во входном nginx");
            stage.Script = @"set -euo pipefail
. /deploy/scripts/lib.sh
resolve_contour ""$1"" ""$2""
require_contour
DOMAIN=""$3""
MAPS_DIR=""${SERVER_NGINX_MAPS:-/opt/server-nginx/contours.d}""
NGINX=""${SERVER_NGINX_CONTAINER:-server-nginx}""
mkdir -p ""$MAPS_DIR""
# .домен — сам домен и все поддомены (hub., app., my.)
echo "".$DOMAIN ${TAG}-nginx;"" > ""$MAPS_DIR/$TAG.map""
docker network connect ""${TAG}_network"" ""$NGINX"" 2>/dev/null || true
docker exec ""$NGINX"" nginx -s reload 2>/dev/null || say ""перезагрузите входной nginx вручную""
say ""карта $TAG.map: $DOMAIN -> ${TAG}-nginx""";
            stage.GetData = (CommandData stage) =>
            {
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = Context.Server.Name;

                return new
                {
                    Args = new[] { Context.Project.Name, Context.Contour.Name, Context.Contour.Domain },
                    LogName = Context.LogName,
                    Step = "NginxRegister",
                    Timeout = "00:02:00",
                };
            };

            stage.GetNextStage = () => ContourRunning;
            stage.GetNextErrorStage = () => OperationFail;

            return stage;
        }

        public CRUDUpdate<ContourEntity> ContourRunning()
        {
            // The contour is marked running only after every script step has succeeded. This stage
            // sets no error route.
            var stage = new CRUDUpdate<ContourEntity>("Контур родился");
            stage.GetData = (stage) => CRUDPatch.Of<ContourEntity>(Context.Contour.Id)
                .Set(x => x.Status, "running");
            stage.GetNextStage = (result) => OperationSucceed;
            return stage;
        }

        public CRUDUpdate<ServerOperationEntity> OperationSucceed()
        {
            var stage = new CRUDUpdate<ServerOperationEntity>("Закрываем журнал успехом");
            // The succeeded status with FinishedAt in UTC takes the record out of BirthInFlight's
            // running filter.
            stage.GetData = (stage) => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                .Set(x => x.Status, "succeeded")
                .Set(x => x.Summary, $"{Context.Project.Name}/{Context.Contour.Name} — контур родился ({Context.Contour.Domain}; слои: {Context.CatalogSummary})")
                .Set(x => x.FinishedAt, DateTime.UtcNow);
            stage.GetNextStage = (result) => Success;
            return stage;
        }

        public CRUDUpdate<ServerOperationEntity> OperationFail()
        {
            var stage = new CRUDUpdate<ServerOperationEntity>("Закрываем журнал ошибкой");
            // The failed status also ends the in-flight block. The summary adds the module when
            // one was in progress, plus the error message, or nothing if Error is null.
            stage.GetData = (stage) => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId)
                .Set(x => x.Status, "failed")
                .Set(x => x.Summary, $"{Context.Project.Name}/{Context.Contour.Name} — рождение"
                    + (Context.CurrentModule != null ? $", модуль {Context.CurrentModule}" : "") + $": {Error?.Message}")
                .Set(x => x.FinishedAt, DateTime.UtcNow);
            stage.GetNextStage = (result) => Failed;
            return stage;
        }
    }
}
