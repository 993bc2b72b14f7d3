using System;
using System.ComponentModel;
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
using CRUD.Environment.PostgreSQL;
using CRUD.Models.CRUD.System;
using CRUD.Models.CRUDComponent;
using CRUD.Models.CRUDModel;
using CRUD.Models.CRUDTable;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.NetContextXXI.Factories;
using SAL.NetContextXXI.Implementation;
using SAL.NetHttpClientXXI.Factories;
using SAL.NetHttpClientXXI.Implementation;
using SAL.Schema.Filters;
using SAL.Schema.Filters.Conditions.String;
using SAL.Transactions;
using SAL.Transactions.Models;
using WFM.Common.Definitions.Process;
using WFM.Common.Definitions.Stages.Definitions;
using WFM.Common.Definitions.Stages.Results;
using WFM.Environment.PostgreSQL;
using WFM.Environment.PostgreSQL.DataModels;
using WFM.Script.Helpers;
using static WFM.Environment.PostgreSQL.StoreFunctions;

namespace ELTATIX.Sources.PROCESS
{
	public class SystemWFMCRUDGetPropertiesInitObject
	{
		[JsonProperty("model", Required = Required.Always)]
		public string Model { get; set; }
	}
	public class SystemWFMCRUDGetPropertiesContext
	{
		[JsonProperty("config", Required = Required.Default)]
		public CRUDModelEntity Config { get; set; }
	}
	public class SystemWFMCRUDGetPropertiesProcessResult
	{
		[JsonProperty("config", Required = Required.Default)]
		public CRUDModelEntity Config { get; set; }
	}
	public class SystemWFMCRUDGetPropertiesErrors
	{
		/// <summary><para>Модели CRUD с таким именем нет</para>
		/// </summary>
		[Description("Модели CRUD с таким именем нет")]
		public const string ModelNotFound = "ModelNotFound";
	}
	[WFM.Common.Definitions.Process.ProcessAttribute("System.WFM.CRUD.GetProperties")]
	public class SystemWFMCRUDGetProperties : BaseTypedProcess<SystemWFMCRUDGetPropertiesInitObject, SystemWFMCRUDGetPropertiesContext, SystemWFMCRUDGetPropertiesProcessResult>, IProcessScript
	{
		public SystemWFMCRUDGetProperties(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session)
			: base( initObject, session)
		{
		}

		public override string Layer => "system";

		public StartDefinition Start()
		{
			var stage = new StartDefinition("Start");
			stage.GetNextStage = () =>
			{
				return CRUDConfig;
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
				return SuccessResult(new SystemWFMCRUDGetPropertiesProcessResult()
				{
					Config = Context.Config
				});
			};
			return stage;
		}

		public CRUDQueryFirst<CRUDModelEntity> CRUDConfig()
		{
			var stage = new CRUDQueryFirst<CRUDModelEntity>("CRUDConfig");
			stage.GetData = (stage) =>
			{
				CRUDQueryFirstRequest request = new CRUDQueryFirstRequest();
				request.Filter = QB.Filter(
					"And",
					QB.Condition("string", "Name", "Equal", InitObject.Model));
				request.Default = true;
				return request;
			};
			stage.GetNextStage = (result) =>
			{
				if(result.Model == null)
				{
					Error = SALError.Create(SystemWFMCRUDGetPropertiesErrors.ModelNotFound, "Модели CRUD '" + InitObject.Model + "' нет");
					return Failed;
				}

				Context.Config = result.Model;
				return Success;
			};
			return stage;
		}
	}
}
