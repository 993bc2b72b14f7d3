/*
 * Creates a project whose name is not already taken. Start goes to ProjectGetByName, which looks
 * up one project with exactly the name from the init object. A match sets Error to
 * NameAlreadyExists and ends at Failed. Otherwise ProjectAdd stores the name and description and
 * keeps the new Id in Context.ProjectId. Success returns that Id, so it is reached only after the
 * add stage has filled it.
 */
using Newtonsoft.Json.Linq;
using CRUD.Models.Project;
using SAL.Schema;
using SAL.Schema.Filters;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS
{
    [Process("Hub.Projects.Add")]
    public class HubProjectsAdd : BaseTypedProcess<HubProjectsAddInitObject, HubProjectsAddContext, HubProjectsAddProcessResult>, IProcessScript
    {
        public HubProjectsAdd(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        public StartDefinition Start() => new StartDefinition(nameof(Start))
        {
            GetNextStage = () => ProjectGetByName
        };

        public EndDefinition Failed() => new EndDefinition(nameof(Failed))
        {
            GetData = stage => FailedResult(Error)
        };

        public EndDefinition Success() => new EndDefinition(nameof(Success))
        {
            GetData = stage => SuccessResult<HubProjectsAddProcessResult>(new HubProjectsAddProcessResult { ProjectId = Context.ProjectId })
        };

        /// <summary>
        /// The next stage treats a null Model as meaning no project with this name exists, so only
        /// an exact Name match blocks creation.
        /// </summary>
        public CRUDQuerySingle<ProjectEntity> ProjectGetByName() => new CRUDQuerySingle<ProjectEntity>("Получаем проект по имени")
        {
            GetData = stage => new CRUDQuerySingleRequest
            {
                Filter = (FilterNode)Filter("And", Condition("string", nameof(ProjectEntity.Name), "Equal", InitObject.Name)),
                Default = true
            },
            GetNextStage = result =>
            {
                if (result.Model != null)
                {
                    // Error must be set before returning Failed, because the Failed end stage
                    // builds its result from Error.
                    Error = SALError.Create(
                        HubProjectsAddErrors.NameAlreadyExists,
                        $"Проект «{InitObject.Name}» уже существует");

                    return Failed;
                }

                return ProjectAdd;
            }
        };

        public CRUDAdd<ProjectEntity> ProjectAdd() => new CRUDAdd<ProjectEntity>("Добавляем проект")
        {
            GetData = stage => new ProjectEntity
            {
                Name        = InitObject.Name,
                Description = InitObject.Description
            },
            GetNextStage = result =>
            {
                // Success reads Context.ProjectId when it builds the result, so this assignment
                // has to happen before the stage moves on.
                Context.ProjectId = result.Model.Id;

                return Success;
            }
        };

        /// <summary>
        /// These explicit IProcessScript members only forward to the base process, so callers
        /// holding the interface act on the same context, session, result and clearing logic.
        /// </summary>
        JObject IProcessScript.GetContext() => base.GetContext();

        JObject IProcessScript.GetSession() => base.GetSession();

        void IProcessScript.Clear() => base.Clear();

        void IProcessScript.SetResult(StageResult result) => base.SetResult(result);

        void IProcessScript.SetContext(JObject context) => base.SetContext(context);

        void IProcessScript.SetSession(JObject session) => base.SetSession(session);
    }
}
