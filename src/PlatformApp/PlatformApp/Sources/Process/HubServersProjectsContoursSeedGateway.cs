/*
 * Runs a staged process that gives a contour's gateway its auth account and API key. It loads the
 * contour, then its server and project, logs a ServerOperation row, runs a shell script through
 * that server's agent, and closes the row as succeeded or failed. Each stage returns a definition
 * whose GetNextStage names the next stage. Stages share state through Context, so later stages
 * rely on fields set earlier: Contour before ServerGet and ProjectGet, and OperationId and LogName
 * before SeedGateway. The key id printed by the script is parsed into Context.KeyId and returned
 * by Success.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Models.Project;
using CRUD.Models.Server;
using CRUD.Models.Contour;
using CRUD.Models.ServerOperation;

namespace ELTATIX.Sources.PROCESS
{
    // Seed-процесс контура для шлюза: учётка/роль/права в БД auth-контура
    // выполняются через сервер-агента контура бандлом 05-auth-gateway.sql.
    // Ключ шлюза ротируется: старый isenable=false/timeend=now()
    public class HubServersProjectsContoursSeedGatewayInitObject
    {
        /// <summary>
        /// Only input: the contour whose server, project and auth database the process works on.
        /// </summary>
        public long ContourId { get; set; }
    }

    /// <summary>
    /// Filled stage by stage; each field keeps its default (null or zero) until the stage that sets
    /// it has run.
    /// </summary>
    public class HubServersProjectsContoursSeedGatewayContext
    {
        public ContourEntity Contour { get; set; }
        public ServerEntity Server { get; set; }
        public ProjectEntity Project { get; set; }
        public long OperationId { get; set; }
        public string LogName { get; set; }
        public string KeyId { get; set; }
    }

    /// <summary>
    /// Stays empty: Success builds its result as an anonymous object with ContourId, KeyId and
    /// OperationId instead.
    /// </summary>
    public class HubServersProjectsContoursSeedGatewayProcessResult
    {
    }

    [Process("Hub.Servers.Projects.Contours.SeedGateway")]
    public class HubServersProjectsContoursSeedGateway : BaseTypedProcess<HubServersProjectsContoursSeedGatewayInitObject, HubServersProjectsContoursSeedGatewayContext, HubServersProjectsContoursSeedGatewayProcessResult>, IProcessScript
    {
        public HubServersProjectsContoursSeedGateway(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            return new StartDefinition("Start")
            {
                GetNextStage = () => ContourGet
            };
        }

        public EndDefinition Failed()
        {
            // Returns the stored Error through FailedResult; reached from OperationAdd's error
            // path and from OperationFail.
            return new EndDefinition("Failed")
            {
                GetData = (stage) => FailedResult(Error)
            };
        }

        public EndDefinition Success()
        {
            return new EndDefinition("Success")
            {
                GetData = (stage) => SuccessResult(new { ContourId = InitObject.ContourId, KeyId = Context.KeyId, OperationId = Context.OperationId })
            };
        }

        public CRUDDefinition ContourGet()
        {
            return new CRUDDefinition("Получаем контур", "Contour", "Get")
            {
                GetData = (stage) => new { Id = InitObject.ContourId },
                GetNextStage = () =>
                {
                    // Result here is the Contour Get response; ServerGet and ProjectGet read
                    // ServerId and ProjectId from this entity, so this stage must run first.
                    Context.Contour = Result["Model"].ToObject<ContourEntity>();
                    return ServerGet;
                }
            };
        }

        public CRUDDefinition ServerGet()
        {
            return new CRUDDefinition("Получаем сервер", "Server", "Get")
            {
                GetData = (stage) => new { Id = Context.Contour.ServerId },
                GetNextStage = () =>
                {
                    Context.Server = Result["Model"].ToObject<ServerEntity>();
                    return ProjectGet;
                }
            };
        }

        public CRUDDefinition ProjectGet()
        {
            return new CRUDDefinition("Получаем проект", "Project", "Get")
            {
                GetData = (stage) => new { Id = Context.Contour.ProjectId },
                GetNextStage = () =>
                {
                    Context.Project = Result["Model"].ToObject<ProjectEntity>();
                    return OperationAdd;
                }
            };
        }

        public CRUDDefinition OperationAdd()
        {
            return new CRUDDefinition("Журналируем шаг", "ServerOperation", "Add")
            {
                GetData = (stage) => {
                    stage.NullHandling = true;
                    // The row starts as running and carries the session's ProcessId;
                    // OperationSucceed or OperationFail later update it by the id read back below.
                    return new
                    {
                        ServerId = Context.Server.Id,
                        ContourId = Context.Contour.Id,
                        Type = "Gateway.Seed",
                        Status = "running",
                        ProcessId = (long)Session["ProcessId"],
                        Summary = $"{Context.Project.Name}/{Context.Contour.Name}: учётка шлюза platform-gateway"
                    };
                },
                GetNextStage = () =>
                {
                    // The Add response's Model is the created row, and its Id becomes OperationId;
                    // if Add itself fails, GetNextErrorStage goes straight to Failed because there
                    // is no row to close yet.
                    ServerOperationEntity operation = Result["Model"].ToObject<ServerOperationEntity>();
                    Context.OperationId = operation.Id;
                    // Built from project, contour and row id, e.g. project alpha, contour dev and
                    // id 42 give gateway_alpha-dev_42; it is passed to the agent with the script.
                    Context.LogName = $"gateway_{Context.Project.Name}-{Context.Contour.Name}_{Context.OperationId}";
                    return SeedGateway;
                },
                GetNextErrorStage = () => Failed
            };
        }

        // Заводим учётку шлюза в auth-БД контура
        public ScriptDefinition SeedGateway()
        {
            // The script runs under set -euo pipefail, so any failing command ends it and the
            // stage takes GetNextErrorStage to OperationFail. It keeps the current key when the
            // enabled apikeys row for authid 2 has the same key id as the ApiKey in the contour's
            // secret file. A missing file, no enabled row or a mismatch makes it generate a new
            // key id and secret, disable the enabled rows, insert the new row and rewrite the file
            // under umask 077. The seed SQL bundle and the network join run on both paths.
            return new ScriptDefinition("Заводим учётку шлюза")
            {
                Script =
"set -euo pipefail\n" +
". /deploy/scripts/lib.sh\n" +
"resolve_contour \"$1\" \"$2\"\n" +
"require_contour\n" +
"load_env\n" +
"SEC_DIR=/var/lib/sal-agent/secrets\n" +
"SEC_FILE=\"$SEC_DIR/contour-$TAG-gateway\"\n" +
"# Ключ уже заведён и совпадает с секретом агента — не ротируем\n" +
"DB_KEYID=$(psql_run auth -At <<'SQL'\n" +
"SELECT clientkeyid FROM apikeys WHERE authid = 2 AND isenable = true LIMIT 1;\n" +
"SQL\n)\n" +
"FILE_KEYID=\"\"\n" +
"[ -f \"$SEC_FILE\" ] && FILE_KEYID=$(sed -n 's/.*\"ApiKey\":\"\\([^\"]*\\)\".*/\\1/p' \"$SEC_FILE\")\n" +
"if [ -n \"$DB_KEYID\" ] && [ \"$DB_KEYID\" = \"$FILE_KEYID\" ]; then\n" +
"    say \"ключ шлюза жив ($DB_KEYID) — обновляю только учётку/роль/права\"\n" +
"    GW_KEYID=\"$DB_KEYID\"\n" +
"else\n" +
"    GW_KEYID=$(cat /proc/sys/kernel/random/uuid | tr -d '-')\n" +
"    GW_SECRET=$(openssl rand -hex 32)\n" +
"    GW_ENC=$(encrypt_auth_password \"$GW_KEYID\" \"$GW_SECRET\")\n" +
"    psql_run auth -v keyid=\"$GW_KEYID\" -v enc=\"$GW_ENC\" <<'SQL'\n" +
"UPDATE apikeys SET isenable = false, timeend = now() WHERE authid = 2 AND isenable = true;\n" +
"INSERT INTO apikeys (clientkeyid, clientkey, parameters, isenable, authid, timestart)\n" +
"VALUES (:'keyid', :'enc', '{\"Type\":\"HmacSHA1\"}', true, 2, now());\n" +
"SQL\n" +
"    mkdir -p \"$SEC_DIR\"\n" +
"    OLD_UMASK=$(umask); umask 077\n" +
"    printf '{\"ApiKey\":\"%s\",\"Secret\":\"%s\"}' \"$GW_KEYID\" \"$GW_SECRET\" > \"$SEC_FILE\"\n" +
"    umask \"$OLD_UMASK\"\n" +
"    say \"новый ключ шлюза заведён, секрет — contour-$TAG-gateway\"\n" +
"fi\n" +
"psql_file auth \"$DEPLOY_ROOT/seed/05-auth-gateway.sql\"\n" +
"say \"учётка gateway@platform (authid 2) и роль platform-gateway готовы\"\n" +
"# Канал внутренний: агент входит в docker-сеть контура и говорит с auth-server\n" +
"# напрямую (публичный /api закрыт на контурном nginx). hostname = id контейнера\n" +
"NET=\"${TAG}_network\"\n" +
"if ! docker inspect \"$(hostname)\" --format '{{json .NetworkSettings.Networks}}' | grep -q \"\\\"$NET\\\"\"; then\n" +
"    docker network connect \"$NET\" \"$(hostname)\"\n" +
"    say \"агент подключён к сети $NET (внутренний канал)\"\n" +
"fi\n" +
"echo \"GW_KEYID=$GW_KEYID\"",
                GetData = (stage) =>
                {
                    // Sends the script as a Server.Agent command to the agent named after the
                    // contour's server; Parameters supply the script's $1 and $2, the project and
                    // contour names given to resolve_contour.
                    stage.CommandHandlerType = "Server.Agent";
                    stage.CommandHandlerName = Context.Server.Name;
                    return new
                    {
                        Parameters = new[] { Context.Project.Name, Context.Contour.Name },
                        LogName = Context.LogName,
                        DefaultCommand = "SeedGateway",
                        StartTimeOut = "00:03:00"
                    };
                },
                GetNextStage = () =>
                {
                    // The script's last echo prints GW_KEYID=<id>; this takes the first LogTail
                    // line with that prefix and cuts it off, e.g. "GW_KEYID=abc123" gives
                    // "abc123". First throws when no line matches, and a null LogTail throws on
                    // Split.
                    string keyLine = ((string)Result["LogTail"]).Split('\n').First(line => line.StartsWith("GW_KEYID="));
                    Context.KeyId = keyLine.Substring("GW_KEYID=".Length).Trim();
                    return OperationSucceed;
                },
                GetNextErrorStage = () => OperationFail
            };
        }

        public CRUDDefinition OperationSucceed()
        {
            return new CRUDDefinition("Закрываем шаг успехом", "ServerOperation", "Update")
            {
                GetData = (stage) => {
                    stage.NullHandling = true;
                    // Updates the same row by OperationId to succeeded, with a UTC finish time and
                    // the key id in the summary; Success then returns the result.
                    return new
                    {
                        Model = new
                        {
                            Id = Context.OperationId,
                            ServerId = Context.Server.Id,
                            ContourId = Context.Contour.Id,
                            Type = "Gateway.Seed",
                            Status = "succeeded",
                            Summary = $"{Context.Project.Name}/{Context.Contour.Name}: шлюз готов, ключ {Context.KeyId}",
                            FinishedAt = DateTime.UtcNow
                        }
                    };
                },
                GetNextStage = () => Success
            };
        }

        public CRUDDefinition OperationFail()
        {
            return new CRUDDefinition("Закрываем шаг ошибкой", "ServerOperation", "Update")
            {
                GetData = (stage) => {
                    stage.NullHandling = true;
                    // Same update, marked failed, with Error's message in the summary; a null
                    // Error leaves that part of the interpolation empty. Both the normal and the
                    // error path of this update lead to Failed, so the process ends Failed even if
                    // closing the row fails.
                    return new
                    {
                        Model = new
                        {
                            Id = Context.OperationId,
                            ServerId = Context.Server.Id,
                            ContourId = Context.Contour.Id,
                            Type = "Gateway.Seed",
                            Status = "failed",
                            Summary = $"{Context.Project.Name}/{Context.Contour.Name}: {Error?.Message}",
                            FinishedAt = DateTime.UtcNow
                        }
                    };
                },
                GetNextStage = () =>
                {
                    return Failed;
                },
                GetNextErrorStage = () => Failed
            };
        }
    }
}
