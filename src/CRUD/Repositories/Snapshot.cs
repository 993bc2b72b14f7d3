/*
 * Describes the snapshot record in two parallel forms: a ModelConfig that lists its key, property
 * names, types, required flags, allowed values and handler names, and an entity class with an
 * Entity Framework mapping onto the hub.snapshots table. Nothing ties the two forms together in
 * code. Adding or renaming a column therefore means editing the PropertyConfig list, the entity
 * property and, for JSON or time columns, the converter in Configure.
 */
using System;
using System.Linq.Expressions;
using System.Dynamic;
using System.Data.Common;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Npgsql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SAL.Abstractions;
using SAL.Schema;
using CRUD.Core.Settings;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;

namespace CRUD.Models.Snapshot
{
    public static class SnapshotConfig
    {
        public static readonly ModelConfig Value = new ModelConfig
		{
			Name = "Snapshot",
            Table = "hub.snapshots",
			ServiceType = "Snapshots",
			KeyName = "Id",
			KeyType = "long",
			Type = "DapperSimple",
			Properties = new PropertyConfig[]
			{
				new PropertyConfig
				{
					// Id is not listed here because KeyName and KeyType already name it; each
					// entry matches one entity property by Name.
					Name = "ServerId",
					Type = "long",
					IsRequired = true
				},
				new PropertyConfig
				{
					Name = "ProjectId",
					Type = "long",
					IsRequired = true
				},
				new PropertyConfig
				{
					Name = "ContourId",
					Type = "long",
					IsRequired = true
				},
				new PropertyConfig
				{
					Name = "Name",
					Type = "string",
					IsRequired = true
				},
				new PropertyConfig
				{
					Name = "Databases",
					Type = "JArray"
				},
				new PropertyConfig
				{
					Name = "SizeBytes",
					Type = "long"
				},
				new PropertyConfig
				{
					Name = "Status",
					Type = "string",
					IsRequired = true,
					Enums = new object []
					{
						"creating",
						"ready",
						"failed",
					}
				},
				new PropertyConfig
				{
					Name = "Kind",
					Type = "string",
					Enums = new object []
					{
						"manual",
						"scheduled",
						"pre_install",
						"pre_clone"
					}
				},
				new PropertyConfig
				{
					Name = "OperationId",
					Type = "long?"
				},
				new PropertyConfig
				{
					Name = "CreatedBy",
					Type = "string"
				},
				new PropertyConfig
				{
					Name = "CreatedAt",
					Type = "DateTime?"
				}
			},
			Handlers = new string[]
			{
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
				"Config"
			}
		};
    }

	public class SnapshotEntity : IEntity<long>
    {
		public long Id { get; set; }

		[Required]
		public long ServerId { get; set; }

		[Required]
		public long ProjectId { get; set; }

		[Required]
		public long ContourId { get; set; }

		[Required]
		public string Name { get; set; }

		public JArray Databases { get; set; }

		/// <summary>
		/// SizeBytes is not nullable, so a snapshot without a known size holds 0 rather than null,
		/// even though the config does not mark it required.
		/// </summary>
		public long SizeBytes { get; set; }

		/// <summary>
		/// These values repeat the Status Enums in SnapshotConfig, so a new status must be added to
		/// both lists or the config and the entity validation will disagree.
		/// </summary>
		[Required]
		[AllowedValues("creating", "ready", "failed")]
		public string Status { get; set; }

		/// <summary>
		/// These values repeat the Kind Enums in SnapshotConfig and must be changed together with
		/// them.
		/// </summary>
		[AllowedValues("manual", "scheduled", "pre_install", "pre_clone")]
		public string Kind { get; set; }

		public long? OperationId { get; set; }

		public string CreatedBy { get; set; }

		public DateTime? CreatedAt { get; set; }
    }
    
	public class SnapshotEntityConfiguration : IEntityTypeConfiguration<SnapshotEntity>
    {
        public void Configure(EntityTypeBuilder<SnapshotEntity> builder)
        {
            builder.ToTable("hub.snapshots");
			builder.HasKey(x => x.Id);
			builder.Property(x => x.Id).HasColumnName("id");
			// Databases is stored as jsonb text produced by ToIndentedJson and read back with
			// JArray.Parse, so the stored JSON must be an array; an object would throw on read.
			builder.Property(x => x.Databases).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JArray.Parse(v));
			// Both directions pass through ToUtc, so written and read values go through the same
			// conversion.
			builder.Property(x => x.CreatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
        }
    }
}
