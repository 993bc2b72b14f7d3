/*
 * Restarts a container by name through PortainerHelper and reports whether it worked. Start leads
 * to RestartContainer, an async stage that awaits the helper's boolean result. On false it routes
 * to Failed, and on true to Success, which returns an empty object. The context and result types
 * have no members, so no state passes between stages.
 */
using System;
using System.Security.Cryptography;
using Autofac;
using CRUD.Core.Contract;
using CRUD.Core.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
	public class SystemWFMDockerContainersRestartInitObject
	{
		/// <summary>
		/// With Required.Default, omitting "ContainerName" from the init JSON leaves the
		/// initializer's default name in place.
		/// </summary>
		[JsonProperty("ContainerName", Required = Required.Default)]
		public string ContainerName { get; set; } = "zensatec-front_process_handlers-1";
	}
	public class SystemWFMDockerContainersRestartContext
	{
	}
	public class SystemWFMDockerContainersRestartProcessResult
	{
	}
	[ELTATIX.Common.Definitions.Process.ProcessAttribute("System.WFM.Docker.Containers.Restart")]
	public class SystemWFMDockerContainersRestart : BaseTypedProcess<SystemWFMDockerContainersRestartInitObject, SystemWFMDockerContainersRestartContext, SystemWFMDockerContainersRestartProcessResult>, IProcessScript
	{
		public SystemWFMDockerContainersRestart(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session)
			: base( initObject, session)
		{
		}

		public override string Layer => "system";

		public StartDefinition Start()
		{
			var stage = new StartDefinition("Start");
			stage.GetNextStage = () =>
			{
				return RestartContainer;
			};
			return stage;
		}

		public EndDefinition Failed()
		{
			var stage = new EndDefinition("Failed");
			stage.GetData = (stage) =>
			{
				return FailedResult(Error);
			};
			return stage;
		}

		public EndDefinition Success()
		{
			var stage = new EndDefinition("Success");
			stage.GetData = (stage) =>
			{
				// The result type has no members, so an empty anonymous object is returned.
				return SuccessResult(new { });
			};
			return stage;
		}

		public TransformDefinition RestartContainer()
		{
			var stage = new TransformDefinition("Перезапускаем FPH");
			// The async callback lets the engine pick the next stage only after the restart call
			// has finished.
			stage.GetNextStageAsync = async () =>
			{
				var ok = await PortainerHelper.RestartContainer(InitObject.ContainerName, "https://portainer.example", "<PORTAINER_API_TOKEN>", 10, true);
				// A false return goes to Failed without setting Error in this stage, so the
				// failure carries whatever Error already holds.
				if (!ok)
					return Failed;
				return Success;
			};
			return stage;
		}
	}
}
