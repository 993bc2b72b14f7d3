/*
 * Runs Hub.Common.Contours.Service.Update as a sub-process with the contour id, service and
 * version taken unchanged from the input. It returns the operation id and log tail that the
 * sub-process reports.
 */
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
	// Platform-слой: обертка CommonCall над Hub.Common.Contours.Service.Update.
	[Process("Hub.Servers.Projects.Contours.UpdateService")]
	public class HubServersProjectsContoursUpdateService : BaseTypedProcess<HubServersProjectsContoursUpdateServiceInitObject, HubServersProjectsContoursUpdateServiceContext, HubServersProjectsContoursUpdateServiceProcessResult>, IProcessScript
	{
		public HubServersProjectsContoursUpdateService(JToken initObject, JObject session) : base(initObject, session)
		{
		}

		public override string Layer => "platform";

		public StartDefinition Start() => new StartDefinition("Start")
		{
			GetNextStage = () => CommonCall
		};

		public EndDefinition Failed() => new EndDefinition("Failed")
		{
			GetData = stage => FailedResult(Error)
		};

		public EndDefinition Success() => new EndDefinition("Success")
		{
			GetData = stage => SuccessResult(new HubServersProjectsContoursUpdateServiceProcessResult
			{
				OperationId = Context.OperationId, LogTail = Context.LogTail
			})
		};

		/// <summary>
		/// This stage makes no checks or lookups of its own; it passes the three input fields
		/// straight on.
		/// </summary>
		public SubDefinition<HubCommonContoursServiceUpdateInitObject, HubCommonContoursServiceUpdateProcessResult> CommonCall() => new SubDefinition<HubCommonContoursServiceUpdateInitObject, HubCommonContoursServiceUpdateProcessResult>("Обновляем сервис")
		{
			GetData = stage => new HubCommonContoursServiceUpdateInitObject
			{
				ContourId = InitObject.ContourId, Service = InitObject.Service, Version = InitObject.Version
			},
			GetNextStage = result =>
			{
				// Both values are copied into Context because Success builds the result from
				// Context, not from the sub-process result.
				Context.OperationId = result.OperationId;
				Context.LogTail = result.LogTail;
				return Success;
			},
			GetNextErrorStage = () => Failed
		};
	}
}
