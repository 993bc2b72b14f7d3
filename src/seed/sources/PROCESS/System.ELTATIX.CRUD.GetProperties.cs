/*
 * Loads the CRUD model entity whose Name equals the requested model and returns it, or fails with
 * ModelNotFound. Start leads to CRUDConfig, which builds a first-match query. Its next-stage
 * callback inspects the returned entity and either records an error and goes to Failed, or stores
 * the entity in Context.Config and goes to Success. Failed reports Error, so every route into it
 * must set Error first, as CRUDConfig does.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using Autofac;
using CRUD.Core.Contract;
using CRUD.Models.CRUDModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema.Filters;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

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
	/// <summary>
	/// Error codes passed to SALError.Create; the Description holds the human-readable text.
	/// </summary>
	public class SystemWFMCRUDGetPropertiesErrors
	{
		/// <summary><para>Модели CRUD с таким именем нет</para>
		/// </summary>
		[Description("Модели CRUD с таким именем нет")]
		public const string ModelNotFound = "ModelNotFound";
	}
	[ELTATIX.Common.Definitions.Process.ProcessAttribute("System.WFM.CRUD.GetProperties")]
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
			// Error here is the ModelNotFound error set in CRUDConfig, the only route into this
			// stage.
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
				// Context.Config is non-null here because CRUDConfig routes to Success only after
				// that check.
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
				// An "And" group with a single string condition: for model "Orders" only entities
				// whose Name equals "Orders" match.
				request.Filter = QB.Filter(
					"And",
					QB.Condition("string", "Name", "Equal", InitObject.Model));
				request.Default = true;
				return request;
			};
			stage.GetNextStage = (result) =>
			{
				// A null Model means the query found no entity with that name. The message embeds
				// the requested name so the caller can tell which lookup failed.
				if(result.Model == null)
				{
					Error = SALError.Create(SystemWFMCRUDGetPropertiesErrors.ModelNotFound, "Модели CRUD '" + InitObject.Model + "' нет");
					return Failed;
				}

				// The entity is stored whole and returned unchanged by Success.
				Context.Config = result.Model;
				return Success;
			};
			return stage;
		}
	}
}
