/*
 * Runs a staged process that issues a Let's Encrypt certificate for one contour. Each stage method
 * builds a stage object whose GetNextStage delegate names the next stage, so control runs Start,
 * ContourGet, ServerGet, ProjectGet, OperationAdd, OperationLogFile, DnsRecords, IssueCert,
 * OperationSucceed and Success. The three lookups fill Context with the contour, server and
 * project, and every later stage reads those fields, so the order cannot change. The operation
 * record created in OperationAdd supplies the id used in the log name and in every later patch. A
 * failure in either shell script goes to OperationFail, which closes the record and ends in
 * Failed.
 */
using System;
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;
using CRUD.Models.ServerOperation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// The attribute gives the process its name, and the generic arguments fix the types of
    /// InitObject, Context and the returned result.
    /// </summary>
    [Process("Hub.Common.Contours.Cert")]
    public class HubCommonContoursCert : BaseTypedProcess<HubCommonContoursCertInitObject, HubCommonContoursCertContext, HubCommonContoursCertProcessResult>, IProcessScript
    {
        public HubCommonContoursCert(JToken initObject, JObject session) : base(initObject, session) {
        }
        public override string Layer => "platform";

        /// <summary>
        /// Выпуск сертификата Let's Encrypt для контура: журнал в шину операций
        /// сервера → A-записи через Beget API → ACME DNS-01 на самом сервере
        /// → установка в каталог `certs` контура → журнал. Продление —
        /// общим стейтом сервера
        /// </summary>
        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start");
            stage.GetNextStage = () => ContourGet;
            return stage;
        }

        /// <summary>
        /// Ошибка: контур, сервер или учётные записи неизвестны / выпуск не удался
        /// </summary>
        public EndDefinition Failed()
        {
            var stage = new EndDefinition("Failed");
            // Error holds whatever the failing stage or OperationFail last set, so the result
            // carries that code and message.
            stage.GetData = stage => FailedResult(Error);
            return stage;
        }

        /// <summary>
        /// Сертификат выпущен и установлен
        /// </summary>
        public EndDefinition Success()
        {
            var stage = new EndDefinition("Success");
            // Both values come from OperationAdd, so the caller can find the operation record and
            // its log.
            stage.GetData = stage => SuccessResult(new HubCommonContoursCertProcessResult { OperationId = Context.OperationId, LogName = Context.LogName });
            return stage;
        }

        public CRUDGet<ContourEntity> ContourGet()
        {
            var stage = new CRUDGet<ContourEntity>("Получаем контур");
            stage.GetData = stage => new CRUDGetRequest { Id = InitObject.ContourId };
            stage.GetNextStage = result => { Context.Contour = result.Model; return ServerGet; };
            stage.GetNextErrorStage = () =>
            {
                // Only a missing contour is renamed to ContourNotFound with the requested id and
                // sent to Failed; for any other error code this delegate returns null and routes
                // nowhere itself.
                if (Error.Code == "EntityNotFound") { Error = SALError.Create("ContourNotFound", $"Контура #{InitObject.ContourId} нет"); return Failed; }
                return null;
            };
            return stage;
        }

        public CRUDGet<ServerEntity> ServerGet()
        {
            var stage = new CRUDGet<ServerEntity>("Получаем сервер");
            // ServerId and ProjectId both come from the contour loaded earlier, so these lookups
            // must follow ContourGet.
            stage.GetData = stage => new CRUDGetRequest { Id = Context.Contour.ServerId };
            stage.GetNextStage = result => { Context.Server = result.Model; return ProjectGet; };
            return stage;
        }

        public CRUDGet<ProjectEntity> ProjectGet()
        {
            var stage = new CRUDGet<ProjectEntity>("Получаем проект");
            stage.GetData = stage => new CRUDGetRequest { Id = Context.Contour.ProjectId };
            stage.GetNextStage = result =>
            {
                Context.Project = result.Model;
                // Example: project shop and contour prod give cert_shop-prod; OperationAdd later
                // appends the record id.
                Context.LogName = $"cert_{Context.Project.Name}-{Context.Contour.Name}";
                // These three values become $1, $2 and $3 of both scripts: resolve_contour takes
                // the project and contour names, and the domain gives the apex and wildcard names.
                Context.Args = new[] { Context.Project.Name, Context.Contour.Name, Context.Contour.Domain };
                return OperationAdd;
            };
            return stage;
        }

        public CRUDAdd<ServerOperationEntity> OperationAdd()
        {
            var stage = new CRUDAdd<ServerOperationEntity>("Журналируем выпуск");
            // The record starts as running and is tied to the current process through the
            // ProcessId held in the session; OperationSucceed or OperationFail later patches its
            // status, summary and finish time.
            stage.GetData = stage => new ServerOperationEntity
            {
                ServerId = Context.Server.Id,
                ContourId = Context.Contour.Id,
                Type = "Contour.Cert",
                Status = "running",
                ProcessId = (long)Session["ProcessId"],
                Summary = $"{Context.Project.Name}/{Context.Contour.Name} — сертификат {Context.Contour.Domain}"
            };
            // Appending the new id makes each run's log name distinct, e.g. cert_shop-prod becomes
            // cert_shop-prod_42; this must happen before any script stage, since they all pass
            // LogName.
            stage.GetNextStage = result => { Context.OperationId = result.Model.Id; Context.LogName = $"{Context.LogName}_{Context.OperationId}"; return OperationLogFile; };
            return stage;
        }

        public CRUDUpdate<ServerOperationEntity> OperationLogFile()
        {
            var stage = new CRUDUpdate<ServerOperationEntity>("Путь лога в журнал");
            // The stored path is built from the same LogName the scripts receive, so with id 42 it
            // reads /var/lib/sal-agent/operations/cert_shop-prod_42.log.
            stage.GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId).Set(x => x.LogFile, $"/var/lib/sal-agent/operations/{Context.LogName}.log");
            stage.GetNextStage = result => DnsRecords;
            return stage;
        }

        /// <summary>
        /// A-записи домена на публичный адрес сервера (apex + wildcard).
        /// Провайдер пока один — Beget; другой хостинг = своя ветка диспетчера
        /// </summary>
        public ScriptDefinition DnsRecords()
        {
            var stage = new ScriptDefinition("A-записи домена");
            // The loop sends one changeRecords request for the apex and one for the wildcard name,
            // each setting a single A record to $4; a response without a true result stops the
            // script through die with the raw answer.
            stage.Script = @". /deploy/scripts/lib.sh
resolve_contour ""$1"" ""$2""
DOMAIN=""$3""; IP=""$4""
# Провайдер пока один — Beget; другой хостинг = своя ветка диспетчера
for fqdn in ""$DOMAIN"" ""*.$DOMAIN""; do
    answer=$(curl -s -m 20 -G ""https://api.beget.com/api/dns/changeRecords"" \
        --data-urlencode ""login=$DNS_BEGET_USER"" \
        --data-urlencode ""passwd=$DNS_BEGET_PASSWORD"" \
        --data-urlencode ""input_format=json"" \
        --data-urlencode ""output_format=json"" \
        --data-urlencode ""input_data={\""fqdn\"":\""$fqdn\"",\""records\"":{\""A\"":[{\""priority\"":10,\""value\"":\""$IP\""}]}}"")
    grep -q '""result"":true' <<<""$answer"" || die ""DNS-запись $fqdn не создана: $answer""
    say ""DNS A-запись $fqdn -> $IP""
done";
            // The handler type and server name send the script to the agent of the contour's
            // server; the server address is appended as the fourth argument, the value the records
            // point to, and the two property names are the variables the script reads as API
            // credentials.
            stage.GetData = stage => { stage.CommandHandlerType = "Server.Agent"; stage.CommandHandlerName = Context.Server.Name;
                return new { args = Context.Args.Concat(new[] { Context.Server.Address }).ToArray(), propertyNames = new[] { "DNS_BEGET_USER", "DNS_BEGET_PASSWORD" }, logName = Context.LogName, title = "DnsRecords" }; };
            // Any script failure goes to OperationFail, so the operation record is closed before
            // the process ends.
            stage.GetNextStage = () => IssueCert; stage.GetNextErrorStage = () => OperationFail;
            return stage;
        }

        /// <summary>
        /// ACME через acme.sh с DNS-01 (модуль dns_beget) для домена и wildcard,
        /// затем установка fullchain/privkey в каталог certs контура
        /// с перезагрузкой nginx
        /// </summary>
        public ScriptDefinition IssueCert()
        {
            var stage = new ScriptDefinition("Сертификат Let's Encrypt");
            // The certificate lands in the certs directory under $DIR, and the reload targets the
            // container named from $TAG; this script does not set either variable, so both must
            // come from the sourced library.
            stage.Script = @". /deploy/scripts/lib.sh
resolve_contour ""$1"" ""$2""
DOMAIN=""$3""
# Модуль dns_beget ждёт именно такие имена переменных
export Beget_Username=""$DNS_BEGET_USER"" Beget_Password=""$DNS_BEGET_PASSWORD""
ACME_HOME=/var/lib/sal-agent/acme
mkdir -p ""$ACME_HOME""
say ""выпускаю сертификат $DOMAIN + *.$DOMAIN (DNS-01: ждём распространение записей NS-ами — минуты)""
rc=0
# --dnssleep: Beget раздаёт TXT медленно, а его API не отдаёт факт
# раздачи — без явной паузы LE не находит запись («No TXT record found»)
""$ACME_SH"" --home ""$ACME_HOME"" --issue --server letsencrypt --dns dns_beget --dnssleep 300 \
    -d ""$DOMAIN"" -d ""*.$DOMAIN"" || rc=$?
# 2 = сертификат уже выпущен и свеж — повторный запуск идемпотентен
[ ""$rc"" = 0 ] || [ ""$rc"" = 2 ] || die ""выпуск не удался (код $rc)""
""$ACME_SH"" --home ""$ACME_HOME"" --install-cert -d ""$DOMAIN"" \
    --fullchain-file ""$DIR/certs/fullchain.pem"" \
    --key-file       ""$DIR/certs/privkey.pem"" \
    --reloadcmd      ""docker exec ${TAG}-nginx nginx -s reload""
say ""сертификат установлен; продление — общим стейтом сервера""";
stage.GetData = stage => { stage.CommandHandlerType = "Server.Agent"; stage.CommandHandlerName = Context.Server.Name;
    // The ten-minute timeout leaves room for the 300-second DNS pause acme.sh waits through before
    // validation; unlike DnsRecords, no address is appended, so only three arguments are passed.
    return new { args = Context.Args, propertyNames = new[] { "DNS_BEGET_USER", "DNS_BEGET_PASSWORD" }, logName = Context.LogName, title = "IssueCert", timeout = "00:10:00" }; };
            stage.GetNextStage = () => OperationSucceed; stage.GetNextErrorStage = () => OperationFail;
            return stage;
        }

        public CRUDUpdate<ServerOperationEntity> OperationSucceed()
        {
            var stage = new CRUDUpdate<ServerOperationEntity>("Закрываем журнал успехом");
            // FinishedAt takes the UTC time at which the patch data is built.
            stage.GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId).Set(x => x.Status, "succeeded").Set(x => x.Summary, $"{Context.Project.Name}/{Context.Contour.Name} — сертификат {Context.Contour.Domain} установлен").Set(x => x.FinishedAt, DateTime.UtcNow);
            stage.GetNextStage = result => Success;
            return stage;
        }

        public CRUDUpdate<ServerOperationEntity> OperationFail()
        {
            var stage = new CRUDUpdate<ServerOperationEntity>("Закрываем журнал ошибкой");
            // The summary reads the script's Error message before the next delegate replaces
            // Error, and falls back to a fixed text when Error is null.
            stage.GetData = stage => CRUDPatch.Of<ServerOperationEntity>(Context.OperationId).Set(x => x.Status, "failed").Set(x => x.Summary, $"{Context.Project.Name}/{Context.Contour.Name} — сертификат {Context.Contour.Domain}: {Error?.Message ?? "выпуск не удался"}").Set(x => x.FinishedAt, DateTime.UtcNow);
            // Error is rewritten to CertIssueFailed, wrapping the original message, so Failed
            // returns this code whichever script failed.
            stage.GetNextStage = result => { Error = SALError.Create("CertIssueFailed", $"Сертификат {Context.Contour.Domain} не выпущен: {Error?.Message ?? "см. лог операции"}"); return Failed; };
            return stage;
        }
    }
}
