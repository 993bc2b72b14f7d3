/*
 * Platform-layer process that passes its whole input to the subprocess typed by
 * HubCommonContoursCloneInitObject and returns that subprocess's results. Start goes straight to
 * CommonCall. A successful call copies ContourId, AdminPasswordBlob, SnapshotName and OperationId
 * into the context, and Success then reads them from there. An error in the call leads to Failed.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Process;

namespace ELTATIX.Sources.PROCESS
{
    // Platform-слой: обертка CommonCall.
    [ProcessAttribute("Hub.Servers.Projects.Contours.Clone")]
    public class HubServersProjectsContoursClone: BaseTypedProcess<HubServersProjectsContoursCloneInitObject, HubServersProjectsContoursCloneContext, HubServersProjectsContoursCloneProcessResult>, IProcessScript {
        
        public override string Layer => "platform";
        
        public HubServersProjectsContoursClone(JToken initObject, JObject session) : base(initObject, session) { }

        public StartDefinition Start() => new StartDefinition("Start")
        {
            GetNextStage = () => CommonCall
            
        };

        /// <summary>
        /// Target of GetNextErrorStage; reports Error as a failed result.
        /// </summary>
        public EndDefinition Failed() => new EndDefinition("Failed")
        {
            GetData = stage => FailedResult(Error)
        };

        public EndDefinition Success() => new EndDefinition("Success")
        {
            GetData = stage => SuccessResult(new HubServersProjectsContoursCloneProcessResult
            {
                ContourId = Context.ContourId,
                AdminPasswordBlob = Context.AdminPasswordBlob,
                SnapshotName = Context.SnapshotName,
                OperationId = Context.OperationId
            })
        };

        /// <summary>
        /// Each input field is copied one to one. A field added to the common input type keeps its
        /// default here until it is listed in this initializer.
        /// </summary>
        public SubDefinition<HubCommonContoursCloneInitObject, HubCommonContoursCloneProcessResult> CommonCall() => new SubDefinition<HubCommonContoursCloneInitObject, HubCommonContoursCloneProcessResult>("Клонируем контур")
        {
            GetData = stage => new HubCommonContoursCloneInitObject
            {
                SourceContourId = InitObject.SourceContourId,
                Name = InitObject.Name,
                Mode = InitObject.Mode,
                Branch = InitObject.Branch,
                Version = InitObject.Version,
                Data = InitObject.Data,
                Databases = InitObject.Databases,
                AdminPubKey = InitObject.AdminPubKey,
                WithHub = InitObject.WithHub,
                Modules = InitObject.Modules
            },
            GetNextStage = result =>
            {
                // The results go into the context because Success builds its output from the
                // context, not from this result.
                Context.ContourId = result.ContourId;
                Context.AdminPasswordBlob = result.AdminPasswordBlob;
                Context.SnapshotName = result.SnapshotName;
                Context.OperationId = result.OperationId;
                return Success;
            },
            GetNextErrorStage = () => Failed
        };
    }
}
