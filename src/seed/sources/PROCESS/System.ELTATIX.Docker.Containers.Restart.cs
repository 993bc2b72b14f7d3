using System;
using System.Security.Cryptography;
using Autofac;
using CRUD.Core.Contract;
using CRUD.Core.Dock.Models.LFE;
using CRUD.Core.Dock.Models.UIComponents;
using CRUD.Core.Dock.Models.UIComponents.Buttons;
using CRUD.Core.Dock.Models.UIComponents.Buttons.Contracts;
using CRUD.Core.Dock.Models.UIComponents.Events;
using CRUD.Core.Dock.Models.UIComponents.Requests;
using CRUD.Core.Dock.Models.UIComponents.Requests.Contracts;
using CRUD.Core.Settings;
using CRUD.Environment.PostgreSQL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Transactions;
using SAL.Transactions.Models;
using WFM.Common.Definitions.Process;
using WFM.Common.Definitions.Stages.Definitions;
using WFM.Environment.PostgreSQL;
using ELTATIX.Sources.ProcessHandlerXXI.Services;

namespace ELTATIX.Sources.PROCESS
{
	public class SystemWFMDockerContainersRestartInitObject
	{
		[JsonProperty("ContainerName", Required = Required.Default)]
		public string ContainerName { get; set; } = "zensatec-front_process_handlers-1";
	}
	public class SystemWFMDockerContainersRestartContext
	{
	}
	public class SystemWFMDockerContainersRestartProcessResult
	{
	}
	[WFM.Common.Definitions.Process.ProcessAttribute("System.WFM.Docker.Containers.Restart")]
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
				return SuccessResult(new { });
			};
			return stage;
		}

		public TransformDefinition RestartContainer()
		{
			var stage = new TransformDefinition("Перезапускаем FPH");
			stage.GetNextStageAsync = async () =>
			{
				var ok = await PortainerHelper.RestartContainer(InitObject.ContainerName, "https://portainer.example", "<PORTAINER_API_TOKEN>", 10, true);
				return Success;
			};
			return stage;
		}
	}
}
