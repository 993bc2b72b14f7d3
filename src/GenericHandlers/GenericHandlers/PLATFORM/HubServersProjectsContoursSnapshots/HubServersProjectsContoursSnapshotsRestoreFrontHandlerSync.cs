/*
 * Exposes the public command "Hub.Servers.Projects.Contours.Snapshots.Restore" through a
 * BaseFrontHandlerSync subclass; all behaviour is inherited and set by the Snapshots.Restore
 * process config Value passed with the Autofac lifetime scope.
 */
using SAL.Abstractions;using ELTATIX.Sources.PROCESS;using ProcessHandler.Core.Implementations.Front;using ProcessHandler.Core.Interfaces.Front;using Autofac;using Basic.Authorization;using DapperExtensions;using Exception;using static ProcessHandler.Core.Settings.GlobalConfig;using ProcessHandler.Core.Definitions;using Newtonsoft.Json.Linq;

namespace GenericHandlers.HubServersProjectsContoursSnapshotsRestore
{
	[CommandAttribute("Hub.Servers.Projects.Contours.Snapshots.Restore", Exposure.Public)]
	public class HubServersProjectsContoursSnapshotsRestoreFrontHandlerSync : BaseFrontHandlerSync
	{
		public HubServersProjectsContoursSnapshotsRestoreFrontHandlerSync(ILifetimeScope scope) : base(scope, HubServersProjectsContoursSnapshotsRestoreProcessConfig.Value) {}
	}
}
