/*
 * Describes the Artifact model to the CRUD core as plain metadata. It names the platform database,
 * the external artifacts table, a non-identity string key in type_name, the eleven stored
 * properties and the handler names exposed for the model.
 */
using SAL.API.Schema;
using SAL.CRUD.Core.Settings;

namespace CRUD.Artifact
{
	public static class ArtifactConfig
	{
		/// <summary>
		/// KeyName and Identity = false match the EF mapping, where Id maps to type_name with
		/// ValueGeneratedNever. Only read handlers and Config are listed, with no create, update or
		/// delete.
		/// </summary>
		public static readonly ModelConfig Value = new ()
		{
			Name = "Artifact",
			Table = "artifacts",
			ServiceType = "Artifacts",
			KeyName = "type_name",
			KeyType = "string",
			Type = "DapperSimple",
			Identity = false,
			Database = "platform",
			ExternalTable = true,
			Properties = new []
			{
				new PropertyConfig ()
				{
					// Seven properties are required: Project, Category, Branch, Origin,
					// Source_Code, Modify_Timestamp and Layer. Content_Sha256, Compile_Errors,
					// Source_Data and Logical_Dependencies have no IsRequired flag.
					Name = "Project",
					Type = "string",
					IsRequired = true
				},
				new PropertyConfig ()
				{
					Name = "Category",
					Type = "string",
					IsRequired = true
				},
				new PropertyConfig ()
				{
					Name = "Branch",
					Type = "string",
					IsRequired = true
				},
				new PropertyConfig ()
				{
					Name = "Origin",
					Type = "string",
					IsRequired = true
				},
				new PropertyConfig ()
				{
					Name = "Source_Code",
					Type = "string",
					IsRequired = true
				},
				new PropertyConfig ()
				{
					Name = "Content_Sha256",
					Type = "string"
				},
				new PropertyConfig ()
				{
					Name = "Compile_Errors",
					Type = "JArray"
				},
				new PropertyConfig ()
				{
					Name = "Modify_Timestamp",
					Type = "DateTime",
					IsRequired = true
				},
				new PropertyConfig ()
				{
					Name = "Source_Data",
					Type = "JObject",
				},
				new PropertyConfig ()
				{
					Name = "Logical_Dependencies",
					Type = "JObject",
				},
				new PropertyConfig ()
				{
					Name = "Layer",
					Type = "string",
					IsRequired = true
				}
			},
			Handlers = new string[] 
			{
				"GetAll",
				"QueryFilter",
				"QueryFilterFirst",
				"QueryFilterSingle",
				"Config"
			}
		};
	}
}
