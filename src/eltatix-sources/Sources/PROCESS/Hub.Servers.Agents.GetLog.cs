/*
 * Reads one chunk of an agent's operation log, starting from a caller-given offset. Start checks
 * the log name, then sends the "builder_main" agent straight to AgentGetLog; any other agent name
 * is first looked up by Name as a ServerEntity in ServerGet, and a missing server ends in Failed
 * with AgentNotFound. AgentGetLog sends a Server.Operation.GetLog command to the agent and stores
 * the raw reply in Context.Log, which Success maps onto Chunk, Offset and Exists. Error is set
 * before each jump to Failed, which returns it.
 */
using ELTATIX.Script.Helpers;
using CRUD.Core.Contract;
using CRUD.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using SAL.Schema;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;
using System.Text.RegularExpressions;

using CRUD.Models.AdapterRepository;
using CRUD.Models.Server;
using CRUD.Models.Artifact;
using CRUD.Models.Event;

namespace ELTATIX.Sources.PROCESS
{
    public class HubServersAgentsGetLogInitObject
    {
        [Required]
        public string Agent { get; set; }

        [Required]
        public string LogName { get; set; }

        /// <summary>
        /// Passed unchanged to the agent and also used as the result Offset when the reply has
        /// none; it is 0 when omitted.
        /// </summary>
        public long Offset { get; set; }
    }

    public class HubServersAgentsGetLogContext
    {
        /// <summary>
        /// Stays null until AgentGetLog finishes; Success copes with a null value through its
        /// null-conditional reads.
        /// </summary>
        public JObject Log { get; set; }
    }

    public class HubServersAgentsGetLogProcessResult
    {
        public string Chunk { get; set; }

        public long Offset { get; set; }

        public bool Exists { get; set; }
    }

    public class HubServersAgentsGetLogErrors
    {
        [Description("Имя лога — только буквы, цифры, «.», «_», «-» (без каталогов)")]
        public const string LogNameInvalid = "LogNameInvalid";

        [Description("Агента нет: не builder_main и не сервер реестра")]
        public const string AgentNotFound = "AgentNotFound";
    }

    [Process("Hub.Servers.Agents.GetLog")]
    public class HubServersAgentsGetLog : BaseTypedProcess<
        HubServersAgentsGetLogInitObject, HubServersAgentsGetLogContext, HubServersAgentsGetLogProcessResult>, IProcessScript
    {
        public HubServersAgentsGetLog(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start");
            stage.GetNextStage = () =>
            {
                // The pattern admits only letters, digits, ".", "_" and "-", so any "/" fails. The
                // separate ".." check catches names the pattern alone would pass. Example:
                // "deploy_42" passes, "../x" fails on "/", and "a..b" fails on the Contains check.
                if (!Regex.IsMatch(InitObject.LogName, @"^[A-Za-z0-9._-]+$") || InitObject.LogName.Contains(".."))
                {
                    Error = SALError.Create(HubServersAgentsGetLogErrors.LogNameInvalid, $"Имя лога «{InitObject.LogName}» — только буквы, цифры, «.», «_», «-»");
                    return Failed;
                }
                // Exact, case-sensitive match; this agent skips the registry lookup entirely.
                if (InitObject.Agent == "builder_main")
                    return AgentGetLog;
                return ServerGet;
            };

            return stage;
        }

        public EndDefinition Failed()
        {
            var stage = new EndDefinition("Failed");
            stage.GetData = (stage) =>
            {
                return FailedResult(Error);
            };

            return stage;
        }

        public EndDefinition Success()
        {
            var stage = new EndDefinition("Success");
            stage.GetData = (stage) =>
            {
                // Missing reply fields get defaults: Chunk becomes "", Offset becomes the
                // requested offset, and Exists becomes false. Example: a reply of {"Exists":false}
                // with InitObject.Offset 100 gives Chunk "", Offset 100, Exists false.
                return SuccessResult(new HubServersAgentsGetLogProcessResult
                {
                    Chunk = (string)Context.Log?["Chunk"] ?? "",
                    Offset = (long?)Context.Log?["Offset"] ?? InitObject.Offset,
                    Exists = ((bool?)Context.Log?["Exists"]).GetValueOrDefault()
                });
            };

            return stage;
        }

        public CommandDefinition AgentGetLog()
        {
            var stage = new CommandDefinition("Читаем лог у агента", "Server.Operation.GetLog");
            stage.GetData = (stage) =>
            {
                // Handler type and name are set while the data is built, so the command goes to
                // the agent named in the input.
                stage.CommandHandlerType = "Server.Agent";
                stage.CommandHandlerName = InitObject.Agent;

                // The path is a fixed directory plus LogName plus ".log", e.g. "deploy_42" gives
                // "/var/lib/sal-agent/operations/deploy_42.log". It relies on Start having already
                // checked LogName.
                return new
                {
                    Path = "/var/lib/sal-agent/operations/" + InitObject.LogName + ".log",
                    Offset = InitObject.Offset
                };
            };
            stage.GetNextStage = () =>
            {
                // The reply is kept whole; Success picks out the fields it needs.
                Context.Log = Result.ToObject<JObject>();

                return Success;
            };

            return stage;
        }

        public CRUDQueryFirst<ServerEntity> ServerGet()
        {
            var stage = new CRUDQueryFirst<ServerEntity>("Агент — сервер реестра");
            stage.GetData = (stage) =>
            {
                return new CRUDQueryFirstRequest()
                {
                    Filter = QB.Filter("And",
                        QB.Condition("string", "Name", "Equal", InitObject.Agent)
                    )
                    , Default = true
                };
            };
            stage.GetNextStage = (result) =>
            {
                // A null Model means no server has a Name equal to the requested agent.
                if (result.Model == null)
                {
                    Error = SALError.Create(HubServersAgentsGetLogErrors.AgentNotFound, $"Агента «{InitObject.Agent}» нет");
                    return Failed;
                }

                // The found server is not stored; AgentGetLog addresses the agent by
                // InitObject.Agent.
                return AgentGetLog;
            };

            return stage;
        }
    }
}
