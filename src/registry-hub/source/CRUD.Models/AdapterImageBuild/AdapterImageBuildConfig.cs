/*
 * Holds the AdapterImageBuild model settings in a static read-only instance that
 * AdapterImageBuildRepository uses. Its handler set is narrower than AdapterImage's: Add, Get,
 * Update, two filter queries and Config, with no delete, list or get-all entries.
 */
using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.AdapterImageBuild 
{
	public static class  AdapterImageBuildConfig 
	{
		/// <summary>
		/// Status is the only property here with both IsRequired and an enum list. Its three values
		/// match the AllowedValues attribute on the entity, and the two must change together.
		/// </summary>
		public static readonly ModelConfig Value = new ()
		{
			Name = "AdapterImageBuild",
			Table = "hub.adapter_image_builds",
			ServiceType = "AdapterImageBuilds",
			KeyName = "Id",
			KeyType = "long",
			Type = "DapperSimple",
			Properties = new PropertyConfig[] {			
				new() {Name = "Image", Type = "string", IsRequired = true},			
				new() {Name = "Version", Type = "string"},			
				new() {Name = "IssueId", Type = "long?"},			
				new() {Name = "Branch", Type = "string"},			
				new() {Name = "Refs", Type = "JArray"},			
				new() {Name = "Status", Type = "string", IsRequired = true, Enums = new object[] { "building", "built", "failed" }},			
				new() {Name = "Error", Type = "string"},			
				new() {Name = "LogName", Type = "string"},			
				new() {Name = "ProcessId", Type = "long?"},			
				new() {Name = "AuthId", Type = "long?"},			
				new() {Name = "BuiltAt", Type = "DateTime?"},			
				new() {Name = "CreatedAt", Type = "DateTime?"},			
				new() {Name = "UpdatedAt", Type = "DateTime?"}			
			},
			Handlers = new string[]
			{
				//	Dapper 
				"Add",
				"Get",
				"Update",				
				//	Query
				"QueryFilter",
				"QueryFilterFirst",
				//	Meta,
				"Config",
			}
		};
	}
}
