/*
 * Returns the operations recorded for one contour. Control runs Start, then OperationsQuery, which
 * filters ServerOperationEntity rows by the ContourId from the init object, stores the page's
 * models in Context.Operations and moves to Success. Success copies that list into the process
 * result. Failed reports whatever Error holds, since no stage in this class sets it.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using CRUD.Core.Contract;
using CRUD.Models.ServerOperation;
using SAL.Schema.Filters;


namespace ELTATIX.Sources.PROCESS
{
    [ProcessAttribute("Hub.Servers.Projects.Contours.Operations.Query")]
    public class HubServersProjectsContoursOperationsQuery : BaseTypedProcess<HubServersProjectsContoursOperationsQueryInitObject, HubServersProjectsContoursOperationsQueryContext, HubServersProjectsContoursOperationsQueryProcessResult>, IProcessScript
    {
        public HubServersProjectsContoursOperationsQuery(JToken initObject, JObject session) : base(initObject, session) {}

        public override string Layer => "platform";

        /// <summary>
        /// Start does no work of its own; it only names the query stage as the first real step.
        /// </summary>
        public StartDefinition Start()
        {
            StartDefinition startStage = new StartDefinition("Start")
            {
                GetNextStage = () => { return OperationsQuery; },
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
                    // Context.Operations is filled only by OperationsQuery, so this returns the
                    // models of that single page.
                    return SuccessResult(new HubServersProjectsContoursOperationsQueryProcessResult()
                    {
                        Operations = Context.Operations,
                    });
                },
            };
            return successStage;
        }

        public CRUDQuery<ServerOperationEntity> OperationsQuery()
        {
            var queryStage = new CRUDQuery<ServerOperationEntity>("Получаем операции контура")
            {
                GetData = (stage) =>
                {
                    // At most 1000 rows come back; with Id descending, a contour that has more
                    // operations loses its lowest Ids from the result.
                    return new CRUDQueryRequest()
                    {
                        Filter = QB.Filter("And",
                            QB.Condition("long", nameof(ServerOperationEntity.ContourId), "Equal", InitObject.ContourId)
                        ),
                        // Свежие операции — первыми
                        OrderBy = new OrderBy { Name = nameof(ServerOperationEntity.Id), Desc = true },
                        Limit = 1000,
                    };
                },
                GetNextStage = (CRUDPageResult<ServerOperationEntity> result) =>
                {
                    // Only this one page is kept; no further pages are requested.
                    Context.Operations = result.Models;
                    return Success;
                },
            };
            return queryStage;
        }
    }
}
