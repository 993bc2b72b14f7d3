/*
 * Reads one chunk of an operation's log from the server agent, starting at the requested offset,
 * and reports whether the operation is still running. Stages run Start, OperationGet, then
 * ServerGet, then AgentGetLog, and end at Success or Failed; each stage stores what it loads in
 * Context for the stages after it. An operation without a log file skips the server and agent
 * stages and goes straight to Success.
 */
using System.ComponentModel;
using CRUD.Core.Contract;
using CRUD.Models.Server;
using CRUD.Models.ServerOperation;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    // Интентовые ошибки: контракт для UI.
    public class HubServersOperationsGetLogErrors
    {
        [Description("Операции нет — удалена или ссылка устарела")]
        public const string OperationNotFound = "OperationNotFound";
    }

    // Процесс про конкретную операцию: читаем кусок лога с сервера начиная с Offset.
    [Process("Hub.Servers.Operations.GetLog")]
    public class HubServersOperationsGetLog : BaseTypedProcess<HubServersOperationsGetLogInitObject, HubServersOperationsGetLogContext, HubServersOperationsGetLogProcessResult>, IProcessScript
    {
        public HubServersOperationsGetLog(JToken initObject, JObject session) : base(initObject, session) { }
        public override string Layer => "platform";

        public StartDefinition Start() => new StartDefinition("Start")
        {
            GetNextStage = () => OperationGet
        };

        public EndDefinition Failed() => new EndDefinition("Failed")
        {
            GetData = (EndData stage) => FailedResult(Error)
        };

        public EndDefinition Success() => new EndDefinition("Success")
        {
            GetData = (EndData stage) => {
                // When no log was read, Context.Log is null and defaults apply: a request with
                // Offset 100 and no LogFile returns Chunk "", Offset 100, Exists false. Operation
                // status is always filled in, because OperationGet succeeds before any path
                // reaches Success.
                return SuccessResult(new HubServersOperationsGetLogProcessResult()
                {
                    Chunk = (string) Context.Log?["Chunk"] ?? "",
                    // Офсет нового куска; если лог не читали — возвращается запрошенный офсет.
                    Offset = (long?) Context.Log?["Offset"] ?? InitObject.Offset,
                    Exists = (bool?) Context.Log?["Exists"] ?? false,
                    // Конец - только когда операция уже не в статусе running.
                    Finished = Context.Operation.Status != "running",
                    Status = Context.Operation.Status
                });
            }
        };

        public CRUDGet<ServerOperationEntity> OperationGet() => new CRUDGet<ServerOperationEntity>("Получаем операцию")
        {
            GetData = (CRUDData stage) => new CRUDGetRequest()
            {
                Id = InitObject.OperationId
            },
            GetNextStage = (result) =>
            {
                // Later stages read LogFile and ServerId from this stored operation.
                Context.Operation = result.Model;
                // Both null and empty LogFile count as no log, so Context.Log stays null.
                if (string.IsNullOrEmpty(Context.Operation.LogFile))
                    return Success;
                return ServerGet;
            },
            GetNextErrorStage = () =>
            {
                // Нет такой операции - интентовая ошибка.
                if (Error.Code == "EntityNotFound")
                {
                    // Only EntityNotFound is replaced by the UI intent code; the message carries
                    // the requested id.
                    Error = SALError.Create(HubServersOperationsGetLogErrors.OperationNotFound, $"Операции #{InitObject.OperationId} нет");
                    return Failed;
                }
                // Any other error code is left unchanged and no next stage is given here.
                return null;
            },
        };

        public CRUDGet<ServerEntity> ServerGet() => new CRUDGet<ServerEntity>("Получаем сервер")
        {
            GetData = (CRUDData stage) => new CRUDGetRequest()
            {
                Id = Context.Operation.ServerId
            },
            GetNextStage = (result) =>
            {
                // The server's Name picks which agent instance receives the command.
                Context.Server = result.Model;
                return AgentGetLog;
            }
        };

        public CommandDefinition AgentGetLog() => new CommandDefinition("Читаем лог с сервера", "Server.Operation.GetLog")
        {
            GetData = (CommandData stage) =>
            {
                // The command goes to the Server.Agent handler type, addressed by server name
                // rather than by id.
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = Context.Server.Name;
                // The offset comes from the request, not from an earlier read, so each call reads
                // from the position the caller supplies.
                return new { logFile = Context.Operation.LogFile, offset = InitObject.Offset };
            },
            GetNextStage = () =>
            {
                // Результат - кусок лога.
                Context.Log = Result.ToObject<JObject>();
                return Success;
            },
            GetNextErrorStage = () =>
            {
                // Every agent error ends in Failed with the current Error passed through
                // unchanged.
                return Failed;
            },
        };
    }
}
