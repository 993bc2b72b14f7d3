/*
 * Removes a contour by handing its id to the common contour-removal process, run as a single
 * sub-stage, and reports that process's operation id and log name. Start leads straight to
 * CommonCall. When the sub-stage succeeds, its result is copied into Context and the flow moves to
 * Success, which builds the result from Context. When it fails, the flow moves to Failed, which
 * wraps the base Error. Success reads only Context, so it depends on CommonCall having filled
 * Context first.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Models.Server;
using CRUD.Models.Project;
using SAL.Schema;
using CRUD.Models.Contour;


namespace ELTATIX.Sources.PROCESS
{
    [ProcessAttribute("Hub.Servers.Projects.Contours.Remove")]
    public class HubServersProjectsContoursRemove : BaseTypedProcess<HubServersProjectsContoursRemoveInitObject, HubServersProjectsContoursRemoveContext, HubServersProjectsContoursRemoveProcessResult>, IProcessScript
    {
        public HubServersProjectsContoursRemove(JToken initObject, JObject session) : base(initObject, session) {}

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            StartDefinition startStage = new StartDefinition("Start")
            {
                GetNextStage = () => { return CommonCall; },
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
                    return SuccessResult(new HubServersProjectsContoursRemoveProcessResult()
                    {
                        OperationId = Context.OperationId,
                        LogName = Context.LogName,
                    });
                },
            };
            return successStage;
        }

        public SubDefinition<HubCommonContoursRemoveInitObject, HubCommonContoursRemoveProcessResult> CommonCall()
        {
            var subStage = new SubDefinition<HubCommonContoursRemoveInitObject, HubCommonContoursRemoveProcessResult>("Сносим контур")
            {
                GetData = (stage) =>
                {
                    // The contour id is the only value passed on to the common removal process.
                    HubCommonContoursRemoveInitObject query = new HubCommonContoursRemoveInitObject()
                    {
                        ContourId = InitObject.ContourId,
                    };
                    return query;
                },
                GetNextStage = (HubCommonContoursRemoveProcessResult result) =>
                {
                    // Success never sees the sub-stage result directly, so both values must be
                    // stored in Context here or the final result would carry defaults.
                    Context.OperationId = result.OperationId;
                    Context.LogName = result.LogName;
                    return Success;
                },
            };
            // A failure in the common process goes to Failed instead of Success, so Context stays
            // unfilled on that path.
            subStage.GetNextErrorStage = () => { return Failed; };
            return subStage;
        }
    }
}
