/*
 * Registers the private process-result command for Snapshots.Restore as a
 * BaseProcessResultHandlerSync typed on FrontProcessConfig, built from the Autofac scope and that
 * process's config Value; all handling is inherited.
 */
using SAL.Abstractions;using ELTATIX.Sources.PROCESS;using ProcessHandler.Core.Implementations.ProcessResult;using ProcessHandler.Core.Implementations;using Autofac;using ProcessHandler.Core.Settings;using ProcessHandler.Core.Definitions;

namespace GenericHandlers.HubServersProjectsContoursSnapshotsRestore
{
	[CommandAttribute("HubServersProjectsContoursSnapshotsRestoreProcessResult", Exposure.Private)]
	public class HubServersProjectsContoursSnapshotsRestoreProcessResultHandler : BaseProcessResultHandlerSync<FrontProcessConfig>
	{
		public HubServersProjectsContoursSnapshotsRestoreProcessResultHandler(ILifetimeScope scope) : base(scope, HubServersProjectsContoursSnapshotsRestoreProcessConfig.Value) {}
	}
}
