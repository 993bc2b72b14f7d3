/*
 * Registers the private process-result command for Snapshots.Create as a
 * BaseProcessResultHandlerSync typed on FrontProcessConfig, built from the Autofac scope and that
 * process's config Value; all handling is inherited.
 */
using SAL.Abstractions;using ELTATIX.Sources.PROCESS;using ProcessHandler.Core.Implementations.ProcessResult;using ProcessHandler.Core.Implementations;using Autofac;using ProcessHandler.Core.Settings;using ProcessHandler.Core.Definitions;

namespace GenericHandlers.HubServersProjectsContoursSnapshotsCreate
{
	[CommandAttribute("HubServersProjectsContoursSnapshotsCreateProcessResult", Exposure.Private)]
	public class HubServersProjectsContoursSnapshotsCreateProcessResultHandler : BaseProcessResultHandlerSync<FrontProcessConfig>
	{
		public HubServersProjectsContoursSnapshotsCreateProcessResultHandler(ILifetimeScope scope) : base(scope, HubServersProjectsContoursSnapshotsCreateProcessConfig.Value) {}
	}
}
