/*
 * Issues a certificate for a contour by handing the work to a shared sub-process. Start goes
 * straight to CommonCall, which passes down only the contour id. On return it copies the
 * sub-process's operation id and log name into the context and moves to Success, which builds the
 * result from those two fields. If the sub-process fails, the flow ends in Failed instead.
 */
using Newtonsoft.Json.Linq;
using System.Dynamic;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Process;

namespace ELTATIX.Sources.PROCESS
{
    // Platform-слой: обертка CommonCall.
    [ProcessAttribute("Hub.Servers.Projects.Contours.Cert")]
    public class HubServersProjectsContoursCert: BaseTypedProcess<HubServersProjectsContoursCertInitObject, HubServersProjectsContoursCertContext, HubServersProjectsContoursCertProcessResult>, IProcessScript {
        
        public override string Layer => "platform";
        
        public HubServersProjectsContoursCert(JToken initObject, JObject session) : base(initObject, session) { }

        public StartDefinition Start() => new StartDefinition("Start")
        {
            GetNextStage = () => CommonCall
            
        };

        /// <summary>
        /// Reached only from CommonCall's error branch; it ends the process with FailedResult built
        /// from the inherited Error value.
        /// </summary>
        public EndDefinition Failed() => new EndDefinition("Failed")
        {
            GetData = stage => FailedResult(Error)
        };

        public EndDefinition Success() => new EndDefinition("Success")
        {
            GetData = stage => SuccessResult(new HubServersProjectsContoursCertProcessResult
            {
                
                OperationId = Context.OperationId,
                LogName = Context.LogName

            })
        };

        /// <summary>
        /// The sub-process input carries nothing but InitObject.ContourId, and its result supplies
        /// the values this process reports.
        /// </summary>
        public SubDefinition<HubCommonContoursCertInitObject, HubCommonContoursCertProcessResult> CommonCall() => new SubDefinition<HubCommonContoursCertInitObject, HubCommonContoursCertProcessResult>("Выпускаем сертификат")
        {
            GetData = stage => new HubCommonContoursCertInitObject { ContourId = (InitObject.ContourId) },
            GetNextStage = result => 
            {
                // Success reads these two context fields, so they must be set before returning it;
                // otherwise the result would carry default values.
                Context.OperationId = result.OperationId;
Context.LogName = result.LogName;

                return Success;
            },
            GetNextErrorStage = () => Failed
        };
    }
}
