/*
 * Adds a server record after checking by name that none exists yet. ServerGetByName looks for a
 * single server with the given name; if one is found the process ends in Failed with
 * NameAlreadyExists. Otherwise ServerAdd stores Name, Address and Description, and Success returns
 * the new Id from Context.
 */
using Newtonsoft.Json.Linq;
using CRUD.Models.Server;
using SAL.Schema.Filters;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Servers.Add")]
    public class HubServersAdd : BaseTypedProcess<HubServersAddInitObject, HubServersAddContext, HubServersAddProcessResult>, IProcessScript
    {
        public HubServersAdd(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        public StartDefinition Start() => new StartDefinition(nameof(Start))
        {
            GetNextStage = () => ServerGetByName
        };

        public EndDefinition Failed() => new EndDefinition(nameof(Failed))
        {
            GetData = stage => FailedResult(Error)
        };

        public EndDefinition Success() => new EndDefinition(nameof(Success))
        {
            GetData = stage => SuccessResult<HubServersAddProcessResult>(new HubServersAddProcessResult { ServerId = Context.ServerId })
        };

        /// <summary>
        /// The name is matched with an Equal condition on the string field, and the code treats a
        /// null Model as no server with that name.
        /// </summary>
        public CRUDQuerySingle<ServerEntity> ServerGetByName() => new CRUDQuerySingle<ServerEntity>("Получаем сервер по имени")
        {
            GetData = stage => new CRUDQuerySingleRequest
            {
                Filter = (FilterNode)Filter("And", Condition("string", nameof(ServerEntity.Name), "Equal", InitObject.Name)),
                Default = true
            },
            GetNextStage = result =>
            {
                // An existing server stops the process before any insert.
                if (result.Model != null)
                {
                    Error = SALError.Create(
                        HubServersAddErrors.NameAlreadyExists,
                        $"Сервер «{InitObject.Name}» уже есть");

                    return Failed;
                }

                return ServerAdd;
            }
        };

        /// <summary>
        /// Only three fields are set here; the other ServerEntity fields keep their defaults.
        /// </summary>
        public CRUDAdd<ServerEntity> ServerAdd() => new CRUDAdd<ServerEntity>("Добавляем сервер")
        {
            GetData = stage => new ServerEntity
            {
                Name        = InitObject.Name,
                Address     = InitObject.Address,
                Description = InitObject.Description
            },
            GetNextStage = result =>
            {
                // ServerId is saved in Context because Success builds the result from it.
                Context.ServerId = result.Model.Id;

                return Success;
            }
        };

        /// <summary>
        /// These explicit interface members forward each IProcessScript call to the base class
        /// implementation.
        /// </summary>
        JObject IProcessScript.GetContext() => base.GetContext();

        JObject IProcessScript.GetSession() => base.GetSession();

        void IProcessScript.Clear() => base.Clear();

        void IProcessScript.SetResult(StageResult result) => base.SetResult(result);

        void IProcessScript.SetContext(JObject context) => base.SetContext(context);

        void IProcessScript.SetSession(JObject session) => base.SetSession(session);
    }
}
