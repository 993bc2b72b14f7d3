using System;
using System.Security.Cryptography;
using Autofac;
using CRUD.Abstractions;
using CRUD.Core.CRUDAttributes;
using CRUD.Core.Contract;
using CRUD.Core.Dock.Models.LFE;
using CRUD.Core.Dock.Models.UIComponents;
using CRUD.Core.Dock.Models.UIComponents.Buttons;
using CRUD.Core.Dock.Models.UIComponents.Buttons.Contracts;
using CRUD.Core.Dock.Models.UIComponents.Events;
using CRUD.Core.Dock.Models.UIComponents.Requests;
using CRUD.Core.Dock.Models.UIComponents.Requests.Contracts;
using CRUD.Core.Models.CRUD.System;
using CRUD.Core.Models.CRUDComponent;
using CRUD.Core.Models.CRUDTable;
using CRUD.Core.Services;
using CRUD.Core.Settings;
using CRUD.Environment.PostgreSQL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.NetContextXXI.Factories;
using SAL.NetContextXXI.Implementation;
using SAL.NetHttpClientXXI.Factories;
using SAL.NetHttpClientXXI.Implementation;
using SAL.Transactions;
using SAL.Transactions.Models;
using WFM.Common.Definitions.Process;
using WFM.Common.Definitions.Stages.Definitions;
using WFM.Data.EventProcessHandlerManager;
using WFM.Environment.PostgreSQL;
using WFM.SDK.CRUDStudio.Processes;
using ELTATIX.Sources.ProcessHandlerXXI.Services;

namespace ELTATIX.Sources.PROCESS
{
	public class SystemWFMCRUDGetCommandStructureInitObject
	{
		[JsonProperty("model", Required = Required.Always)]
		public string Model { get; set; }
		[JsonProperty("action", Required = Required.Default)]
		public string Action { get; set; }
	}
	public class SystemWFMCRUDGetCommandStructureContext
	{
		[JsonProperty("config", Required = Required.Default)]
		public ModelConfig Config { get; set; }
	}
	public class SystemWFMCRUDGetCommandStructureProcessResult
	{
		[JsonProperty("config", Required = Required.Default)]
		public ModelConfig Config { get; set; }
	}
	[WFM.Common.Definitions.Process.ProcessAttribute("System.WFM.CRUD.GetCommandStructure")]
	public class SystemWFMCRUDGetCommandStructure : BaseTypedProcess<SystemWFMCRUDGetCommandStructureInitObject, SystemWFMCRUDGetCommandStructureContext, SystemWFMCRUDGetCommandStructureProcessResult>, IProcessScript
	{
		public SystemWFMCRUDGetCommandStructure(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session)
			: base( initObject, session)
		{
		}

		public override string Layer => "system";

		public StartDefinition Start()
		{
			var stage = new StartDefinition("Start");
			stage.GetNextStage = () =>
			{
				return GetCRUDConfig;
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
				return SuccessResult(new SystemWFMCRUDGetCommandStructureProcessResult()
				{
					Config = Context.Config
				});
			};
			return stage;
		}

		public CRUDDefinition GetCRUDConfig()
		{
			var stage = new CRUDDefinition("Получаем конфиг модели CRUD", "CRUDModel", "Get");
			stage.GetData = (stage) =>
			{
				stage.Model = InitObject.Model;
				stage.Action = "Config";
				return new { };
			};
			stage.GetNextStage = () =>
			{
				Context.Config = Result.ToObject<CRUD.Core.Settings.ModelConfig>();
				return PrepareData;
			};
			return stage;
		}

		public TransformDefinition PrepareData()
		{
			var stage = new TransformDefinition("Подготавливаем данные");
			stage.GetNextStage = () =>
			{
				return Success;
			};
			return stage;
		}
	}
}
