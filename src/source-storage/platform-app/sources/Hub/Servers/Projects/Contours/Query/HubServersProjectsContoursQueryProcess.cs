/*
 * Lists the contours of one project on one server. Start passes control to ContoursQuery, which
 * asks for ContourEntity rows matching both ServerId and ProjectId from the init object, keeps the
 * page's models in Context.Contours and continues to Success, where they become the result. Failed
 * only wraps the current Error, and no stage in this class assigns one.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using SAL.Schema.Filters;


namespace ELTATIX.Sources.PROCESS
{
    [ProcessAttribute("Hub.Servers.Projects.Contours.Query")]
    public class HubServersProjectsContoursQuery : BaseTypedProcess<HubServersProjectsContoursQueryInitObject, HubServersProjectsContoursQueryContext, HubServersProjectsContoursQueryProcessResult>, IProcessScript
    {
        public HubServersProjectsContoursQuery(JToken initObject, JObject session) : base(initObject, session) {}

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            // Start does no work of its own; it only names the query stage as the first real step.
            StartDefinition startStage = new StartDefinition("Start")
            {
                GetNextStage = () => { return ContoursQuery; },
            };
            return startStage;
        }

        public EndDefinition Failed()
        {
            EndDefinition rejectedStage = new EndDefinition("Failed")
            {
                GetData = (stage) => { return FailedResult(Error); },
            };
            return rejectedStage;
        }

        public EndDefinition Success()
        {
            EndDefinition successStage = new EndDefinition("Success")
            {
                GetData = (stage) =>
                {
                    return SuccessResult(new HubServersProjectsContoursQueryProcessResult()
                    {
                        Contours = Context.Contours,
                    });
                },
            };
            return successStage;
        }

        public CRUDQuery<ContourEntity> ContoursQuery()
        {
            var queryStage = new CRUDQuery<ContourEntity>("Получаем контуры проекта на сервере")
            {
                GetData = (stage) =>
                {
                    // Both conditions are joined with And, so a contour must match the server and
                    // the project; rows come in ascending Id order and are capped at 1000, so
                    // contours beyond the first 1000 Ids are not returned.
                    return new CRUDQueryRequest()
                    {
                        Filter = QB.Filter("And",
                            QB.Condition("long", nameof(ContourEntity.ServerId), "Equal", InitObject.ServerId),
                            QB.Condition("long", nameof(ContourEntity.ProjectId), "Equal", InitObject.ProjectId)
                        ),
                        OrderBy = new OrderBy { Name = nameof(ContourEntity.Id), Desc = false },
                        Limit = 1000,
                    };
                },
                GetNextStage = (CRUDPageResult<ContourEntity> result) =>
                {
                    // Only this page is kept; no further pages are requested.
                    Context.Contours = result.Models;
                    return Success;
                },
            };
            return queryStage;
        }
    }
}
