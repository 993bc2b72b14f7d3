/*
 * Maps the artifacts table of the platform database, keyed by the string type_name, with a handler
 * list that names only query operations. ArtifactConfig describes the columns and handler names,
 * and ArtifactEntity with ArtifactEntityConfiguration gives the Entity Framework shape.
 * ArtifactContext applies that shape over Npgsql. ArtifactRepository hands the config to its base
 * class and builds a fresh NpgsqlConnection or ArtifactContext from one stored connection string
 * on each call.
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

namespace CRUD.Models.Artifact
{
    public static class ArtifactConfig
    {
        /// <summary>
        /// KeyName is the column name type_name rather than the entity property Id, and Identity is
        /// false because the key is a supplied string. Unlike the snapshot config, the handler list
        /// has no Add, Update or Delete entries.
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig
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
			Properties = new PropertyConfig[]
			{
				new PropertyConfig
				{
					// Names keep their underscores so the lower-case naming convention maps them
					// directly to columns such as source_code and modify_timestamp.
					Name = "Project",
					Type = "string",
					IsRequired = true
				},
				new PropertyConfig
				{
					Name = "Category",
					Type = "string",
					IsRequired = true
				},
				new PropertyConfig
				{
					Name = "Branch",
					Type = "string",
					IsRequired = true
				},
				new PropertyConfig
				{
					Name = "Origin",
					Type = "string",
					IsRequired = true
				},
				new PropertyConfig
				{
					Name = "Source_Code",
					Type = "string",
					IsRequired = true
				},
				new PropertyConfig
				{
					Name = "Content_Sha256",
					Type = "string"
				},
				new PropertyConfig
				{
					Name = "Compile_Errors",
					Type = "JArray"
				},
				new PropertyConfig
				{
					Name = "Modify_Timestamp",
					Type = "DateTime",
					IsRequired = true
				},
				new PropertyConfig
				{
					Name = "Source_Data",
					Type = "JObject"
				},
				new PropertyConfig
				{
					Name = "Logical_Dependencies",
					Type = "JObject"
				},
				new PropertyConfig
				{
					Name = "Layer",
					Type = "string",
					IsRequired = true
				},
				new PropertyConfig
				{
					Name = "Conflicts",
					Type = "JObject"
				}
			},
			Handlers = new string[]
			{
				"GetAll",
				"QueryFilter",
				"QueryFilterFirst",
				"QueryFilterSingle",
				"Config",
				"QueryProperties"
			}
		};		
    }

	public class ArtifactEntity : IEntity<string>
    {
		/// <summary>
		/// Json.NET serialises this as type_name, matching KeyName in the config and the column
		/// name set in Configure.
		/// </summary>
		[JsonProperty("type_name")]
		[Required]
		public string Id { get; set; }

		[Required]
		public string Project { get; set; }

		[Required]
		public string Category { get; set; }

		[Required]
		public string Branch { get; set; }

		[Required]
		public string Origin { get; set; }

		[Required]
		public string Source_Code { get; set; }

		public string Content_Sha256 { get; set; }

		public JArray Compile_Errors { get; set; }

		/// <summary>
		/// This is a non-nullable value type, so [Required] is always satisfied and a default
		/// DateTime is not rejected by it.
		/// </summary>
		[Required]
		public DateTime Modify_Timestamp { get; set; }

		public JObject Source_Data { get; set; }

		public JObject Logical_Dependencies { get; set; }

		[Required]
		public string Layer { get; set; }

		public JObject Conflicts { get; set; }
    }
    
	public class ArtifactEntityConfiguration : IEntityTypeConfiguration<ArtifactEntity>
    {
        public void Configure(EntityTypeBuilder<ArtifactEntity> builder)
        {
            builder.ToTable("artifacts");
			builder.HasKey(x => x.Id);
			// The key column name differs from the property, so it is set explicitly.
			// ValueGeneratedNever stops EF from expecting a database-generated key, so callers
			// must supply type_name when inserting.
			builder.Property(x => x.Id).HasColumnName("type_name").ValueGeneratedNever();
			// Each JSON column is stored as jsonb text and parsed back into its JToken type.
			// Source_Data, Logical_Dependencies and Conflicts must hold objects and Compile_Errors
			// an array, or parsing throws on read.
			builder.Property(x => x.Source_Data).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JObject.Parse(v));
			builder.Property(x => x.Logical_Dependencies).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JObject.Parse(v));
			builder.Property(x => x.Conflicts).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JObject.Parse(v));
			builder.Property(x => x.Compile_Errors).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JArray.Parse(v));
			builder.Property(x => x.Modify_Timestamp).HasConversion(time => time.ToUtc(), time => time.ToUtc());
        }
    }

    public class ArtifactContext : DbContext
    {
        public DbSet<ArtifactEntity> ArtifactCollection { get; set; }

        public ArtifactContext(DbContextOptions<ArtifactContext> options) : base(options) { }
        /// <summary>
        /// Builds its own Npgsql options with the lower-case naming convention, so Content_Sha256
        /// maps to content_sha256.
        /// </summary>
        public ArtifactContext(string connection) : base(new DbContextOptionsBuilder<ArtifactContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options) { }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // With these conventions removed, [Required] no longer makes columns non-nullable in
            // the EF model and length attributes add no column limits. Those attributes then act
            // only in data-annotation validation.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
			modelBuilder.ApplyConfiguration(new ArtifactEntityConfiguration());
        }
    }

	public class ArtifactRepository : BaseCRUDDapperSimpleRepository<ArtifactEntity, string>
    {
		private readonly string _connection;

		public ArtifactRepository(string connection) : base(ArtifactConfig.Value)
		{
			// The string is adjusted once by ConnectionStrings.WithErrorDetail, and the result is
			// reused for every connection and context this repository creates.
			_connection = ConnectionStrings.WithErrorDetail(connection);
		}

		public override NpgsqlConnection CreateConnection()
        {
            // Returns a new, unopened connection on every call; the caller owns it and must
            // dispose it.
            return new NpgsqlConnection(_connection);
        }

        public override DbContext CreateContext()
        {
            // Each call creates a separate context, so no tracked entities are shared between
            // calls, and the caller disposes it.
            return new ArtifactContext(_connection);
        }
    }
}
