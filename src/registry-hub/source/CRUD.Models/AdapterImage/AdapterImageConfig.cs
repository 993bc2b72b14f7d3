/*
 * Holds the AdapterImage model settings in one static read-only instance: the table, the service
 * name, a long key named Id, each stored property with its type and required flag, and the handler
 * names to expose. AdapterImageRepository hands Value to its base class, so any edit here changes
 * what that repository works from.
 */
using CRUD.Core.Settings;
using SAL.Schema;

namespace CRUD.Models.AdapterImage 
{
	public static class  AdapterImageConfig 
	{
		/// <summary>
		/// Id comes from KeyName and KeyType, not from Properties. Keep Table and Kind's two values
		/// matched to the EF mapping and to the entity's attribute.
		/// </summary>
		public static readonly ModelConfig Value = new ()
		{
			Name = "AdapterImage",
			Table = "hub.adapter_images",
			ServiceType = "AdapterImages",
			KeyName = "Id",
			KeyType = "long",
			Type = "DapperSimple",
			Properties = new PropertyConfig[] {			
				new() {Name = "Name", Type = "string", IsRequired = true},			
				new() {Name = "Project", Type = "string", IsRequired = true},			
				new() {Name = "Kind", Type = "string", Enums = new object[] { "docker", "nuget" }},			
				new() {Name = "VersionLine", Type = "string"},			
				new() {Name = "CurrentVersion", Type = "string"},			
				new() {Name = "Repositories", Type = "JArray", IsRequired = true},			
				new() {Name = "AdapterTypes", Type = "JArray"},			
				new() {Name = "Description", Type = "string"},			
				new() {Name = "CreatedAt", Type = "DateTime?"},			
				new() {Name = "UpdatedAt", Type = "DateTime?"}			
			},
			Handlers = new string[]
			{
				//	Dapper 
				"Add",
				"AddList",
				"Delete",
				"DeleteAll",
				"DeleteList",
				"Get",
				"GetAll",
				"GetList",
				"QueryFilter",
				"QueryFilterFirst",
				"QueryFilterSingle",
				"Update",
				"UpdateList",
				//	Meta,
				"Config",
			}
		};
	}
}
