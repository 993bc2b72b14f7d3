/*
 * Exposes the public command "Hub.Servers.Projects.Contours.Remove" through a BaseFrontHandlerSync
 * subclass; all handling is inherited and driven by the process config Value passed to the base
 * with the Autofac lifetime scope.
 */
using SAL.Abstractions;using ELTATIX.Sources.PROCESS;using ProcessHandler.Core.Implementations.Front;using ProcessHandler.Core.Interfaces.Front;using Autofac;using Basic.Authorization;using DapperExtensions;using Exception;using static ProcessHandler.Core.Settings.GlobalConfig;using ProcessHandler.Core.Definitions;using Newtonsoft.Json.Linq;

namespace GenericHandlers.HubServersProjectsContoursRemove
{
	[CommandAttribute("Hub.Servers.Projects.Contours.Remove", Exposure.Public)]
	public class HubServersProjectsContoursRemoveFrontHandlerSync : BaseFrontHandlerSync
	{
		public HubServersProjectsContoursRemoveFrontHandlerSync(ILifetimeScope scope) : base(scope, HubServersProjectsContoursRemoveProcessConfig.Value) {}
	}
}
