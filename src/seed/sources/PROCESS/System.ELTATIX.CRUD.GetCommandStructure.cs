/*
 * Fetches the configuration of a named CRUD model and returns it as the process result. Start
 * leads to GetCRUDConfig. That stage sends a "Get" on "CRUDModel" for the model named in the init
 * object. Its next-stage callback turns the response into a ModelConfig held in Context.Config.
 * PrepareData then forwards to Success, which copies that config into the result, so
 * Context.Config must be filled before Success runs.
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
	public class SystemWFMCRUDGetCommandStructureInitObject
	{
		/// <summary>
		/// Required.Always makes Newtonsoft deserialization throw when "model" is absent from the
		/// init JSON.
		/// </summary>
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
	[ELTATIX.Common.Definitions.Process.ProcessAttribute("System.WFM.CRUD.GetCommandStructure")]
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
			// Returns whatever is stored in Error when the engine routes here.
			stage.GetData = (stage) =>
			{
				return FailedResult(Error);
			};
			return stage;
		}

		public EndDefinition Success()
		{
			var stage = new EndDefinition("Success");
			// Reads Context.Config, which is set only in GetCRUDConfig's next-stage callback.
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
			// The request target is set on the stage's own Model and Action properties, and the
			// returned body is empty. Action is fixed to "Config" whatever the init object
			// carries.
			stage.GetData = (stage) =>
			{
				stage.Model = InitObject.Model;
				stage.Action = "Config";
				return new { };
			};
			stage.GetNextStage = () =>
			{
				// Result holds the response of the CRUD call just made, and ToObject maps its JSON
				// onto ModelConfig.
				Context.Config = Result.ToObject<CRUD.Core.Settings.ModelConfig>();
				return PrepareData;
			};
			return stage;
		}

		public TransformDefinition PrepareData()
		{
			// Performs no transformation and only hands control to Success.
			var stage = new TransformDefinition("Подготавливаем данные");
			stage.GetNextStage = () =>
			{
				return Success;
			};
			return stage;
		}
	}
}
