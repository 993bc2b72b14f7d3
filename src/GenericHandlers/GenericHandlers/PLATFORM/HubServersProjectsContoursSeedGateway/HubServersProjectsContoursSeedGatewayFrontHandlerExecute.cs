/*
 * Registers the public command "Hub.Servers.Projects.Contours.SeedGateway" with an Execute front
 * handler and gives it a static config that maps the command to the process of the same name. The
 * config requires a long ContourId as input and describes ContourId, KeyId and OperationId as
 * output. The handler constructor passes this config to its base class.
 */
using SAL.Abstractions;
using SAL.Schema;
using System;
using ELTATIX.Sources.PROCESS;
using ProcessHandler.Core.Implementations.Front;
using Autofac;
using ProcessHandler.Core.Settings;
using Newtonsoft.Json.Linq;

namespace GenericHandlers.HubServersProjectsContoursSeedGateway
{
	public static class HubServersProjectsContoursSeedGatewayProcessConfig
	{
		public static readonly FrontProcessConfig Value = new FrontProcessConfig()
		{
			Method = "Hub.Servers.Projects.Contours.SeedGateway",
			HandlerType = "Execute",
			ProcessName = "Hub.Servers.Projects.Contours.SeedGateway",
			SaveManual = true,
			SaveCompleted = true,
			CommandDto = new []
			{
				new PropertyConfig()
				{
					Name = "ContourId",
					Type = "long",
					IsRequired = true
				},
			},
			ResultDto = new []
			{
				new PropertyConfig()
				{
					// These three result fields match the anonymous object that the process's
					// Success stage returns.
					Name = "ContourId",
					Type = "long"
				},
				new PropertyConfig()
				{
					Name = "KeyId",
					Type = "string"
				},
				new PropertyConfig()
				{
					Name = "OperationId",
					Type = "long"
				},
			}
		};
	}
	[CommandAttribute("Hub.Servers.Projects.Contours.SeedGateway", Exposure.Public)]
	public class HubServersProjectsContoursSeedGatewayFrontHandlerExecute : BaseFrontHandlerExecute
	{
		public HubServersProjectsContoursSeedGatewayFrontHandlerExecute(ILifetimeScope scope) : base(scope, HubServersProjectsContoursSeedGatewayProcessConfig.Value)
		{}
	}
}
