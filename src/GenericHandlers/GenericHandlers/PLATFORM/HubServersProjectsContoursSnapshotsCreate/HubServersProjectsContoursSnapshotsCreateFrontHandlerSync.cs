/*
 * Exposes the public command "Hub.Servers.Projects.Contours.Snapshots.Create" through a
 * BaseFrontHandlerSync subclass; all behaviour is inherited and set by the Snapshots.Create
 * process config Value passed with the Autofac lifetime scope.
 */
using SAL.Abstractions;using ELTATIX.Sources.PROCESS;using ProcessHandler.Core.Implementations.Front;using ProcessHandler.Core.Interfaces.Front;using Autofac;using Basic.Authorization;using DapperExtensions;using Exception;using static ProcessHandler.Core.Settings.GlobalConfig;using ProcessHandler.Core.Definitions;using Newtonsoft.Json.Linq;

namespace GenericHandlers.HubServersProjectsContoursSnapshotsCreate
{
	[CommandAttribute("Hub.Servers.Projects.Contours.Snapshots.Create", Exposure.Public)]
	public class HubServersProjectsContoursSnapshotsCreateFrontHandlerSync : BaseFrontHandlerSync
	{
		public HubServersProjectsContoursSnapshotsCreateFrontHandlerSync(ILifetimeScope scope) : base(scope, HubServersProjectsContoursSnapshotsCreateProcessConfig.Value) {}
	}
}
