using Newtonsoft.Json.Linq;
using CRUD.Models.Server;
using CRUD.Core.Contract;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using STARTER = ELTATIX.Common.Definitions.Stages.Definitions.StartDefinition;
using SCRIPTER = ELTATIX.Common.Definitions.Stages.Definitions.ScriptDefinition;
using ENDER = ELTATIX.Common.Definitions.Stages.Definitions.EndDefinition;
using GET = ELTATIX.Common.Definitions.Stages.Definitions.CRUDGet<CRUD.Models.Server.ServerEntity>;
using System;
using System.Linq;
namespace ELTATIX.Sources.PROCESS;
/// <summary>
/// Returns one server with what its agent reports about itself. An unreachable agent does not fail
/// the process; it only marks the result.
/// </summary>
[Process("Hub.Servers.Get")]
public class HubServersGet : BaseTypedProcess<HubServersGetInitObject, HubServersGetContext, HubServersGetProcessResult>, IProcessScript
{
    public HubServersGet(JToken initObject, JObject session)
        : base(initObject, session)
    {
    }
    public override string Layer
    {
        get
        {
            return "platform";
        }
    }
    public STARTER Start()
    {
        STARTER result = new STARTER("Start");
        result.GetNextStage =
        () =>
        {
            return () => ServerGet();
        };
        return result;
    }
    public ENDER Failed()
    {
        ENDER result = new ENDER("Failed");
        result.GetData =
        (stage) =>
        {
            return FailedResult(Error);
        };
        return result;
    }
    public ENDER Success()
    {
        ENDER result = new ENDER("Success");
        result.GetData =
        (stage) =>
        {
            // Agent fields are written over the serialized server, so any server property named
            // AgentOnline or Agent is replaced.
            JObject server = JObject.FromObject(Context.Server);
            server["AgentOnline"] = Context.AgentOnline;
            server["Agent"] = Context.AgentInfo;
            return SuccessResult(new HubServersGetProcessResult
            {
                Server = server
            });
        };
        return result;
    }
    //Задача 1: Находим сервер
    public GET ServerGet()
    {
        GET result = new GET("Получаем сервер");
        result.GetData =
        (stage) =>
        {
            return new CRUDGetRequest
            {
                Id = InitObject.Id
            };
        };
        result.GetNextStage =
        (CRUDModelResult<ServerEntity> result) =>
        {
            Context.Server = result.Model;
            return () => AgentInfoGet();
        };
        result.GetNextErrorStage =
        () =>
        {
            // Only a missing entity becomes ServerNotFound. Any other error is left untouched, and
            // null is returned for it.
            if (Error.Code == "EntityNotFound"){
                Error = SALError.Create(HubServersGetErrors.ServerNotFound, $"Сервера #{InitObject.Id} нет", null);
                return () => Failed();
            }
            return null;
        };
        return result;
    }
    //Задача 2: Спрашиваем агента сервера о нём самом
    public SCRIPTER AgentInfoGet()
    {
        SCRIPTER result = new SCRIPTER("Спрашиваем агента");
        result.Script = @"set -euo pipefail
SEC_DIR=""${AGENT_SECRETS_DIR:-/var/lib/sal-agent/secrets}""
# Шаблон deploy: коммит, на котором стоит каталог сервера
DEPLOY_COMMIT=""""
if [ -d /deploy/.git ]; then
    DEPLOY_COMMIT=$(git -C /deploy log -1 --format=""%h %s"" 2>/dev/null || true)
fi
# Контуры, которые агент обслуживает: по их gateway-ключам
CONTOURS=""""
if [ -d ""$SEC_DIR"" ]; then
    CONTOURS=$(ls ""$SEC_DIR"" | sed -n 's/^contour-\(.*\)-gateway$/\1/p' | sort | tr '\n' ' ')
fi
echo ""AGENT_HOST=$(hostname)""
echo ""DEPLOY_COMMIT=$DEPLOY_COMMIT""
echo ""CONTOURS=$CONTOURS""";
        result.GetData =
        (stage) =>
        {
            // The script is routed to the agent registered under the server's name, so ServerGet
            // must have filled Context.Server first.
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = Context.Server.Name;
            return new
            {
                Step = "AgentInfo",
                Timeout = "00:00:30"
            };
        };
        result.GetNextStage =
        () =>
        {
            // A missing LogTail yields empty values rather than an exception. When a marker line
            // repeats, the last one wins.
            string[] lines = ((string)Result["LogTail"] ?? "").Split('\n');
            string Marker(string marker) => lines.LastOrDefault(x => x.StartsWith(marker))?.Substring(marker.Length).Trim() ?? "";
            // The agent counts as online whenever the script succeeded, even if no markers were
            // found.
            Context.AgentOnline = true;
            Context.AgentInfo = new JObject
            {
                ["Host"] = Marker("AGENT_HOST="),
                ["DeployCommit"] = Marker("DEPLOY_COMMIT="),
                ["Contours"] = new JArray(Marker("CONTOURS=").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            };
            return () => Success();
        };
        result.GetNextErrorStage =
        () =>
        {
            //Агент не ответил — сервер отдаём всё равно, с пометкой
            Context.AgentOnline = false;
            Context.AgentInfo = new JObject
            {
                ["Error"] = Error?.Message
            };
            // Cleared so Success is not treated as an error. The agent's message survives only in
            // AgentInfo.Error.
            Error = null;
            return () => Success();
        };
        return result;
    }
}
