/*
 * Defines the EF Core persistence and model metadata for several models stored in PostgreSQL
 * through Npgsql. A model is built from up to five pieces: a static ModelConfig (name, table, key,
 * properties, exposed handler names), an entity class whose attributes mirror that config, an
 * IEntityTypeConfiguration that maps table, key column and jsonb conversions, a DbContext, and a
 * repository derived from BaseCRUDSimpleRepository. A repository receives a connection string,
 * passes it once through ConnectionStrings.WithErrorDetail and keeps the result. Each
 * CreateContext call turns that string into a new context, whose OnModelCreating applies the
 * matching entity configuration.
 */
using System;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using CRUD.Core.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using System.ComponentModel.DataAnnotations;

namespace CRUD.Models.EventProcessHandler
{
    /// <summary>
    /// Maps the handler entity onto the table named by the string literal, keyed by Id.
    /// </summary>
    public class EventProcessHandlerEntityConfiguration : IEntityTypeConfiguration<EventProcessHandlerEntity>
    {
        public void Configure(EntityTypeBuilder<EventProcessHandlerEntity> builder)
        {
            builder.ToTable("generic.event_process_handlers");
            builder.HasKey(x => x.Id);
            // The lower-case naming convention used by the context would also turn Id into id, so
            // the explicit name and the convention agree.
            builder.Property(x => x.Id).HasColumnName("id");
            // Filter is a JObject kept in a jsonb column: on save ToIndentedJson turns it into
            // text, and on load JObject.Parse rebuilds it. A stored value that is not a JSON
            // object therefore throws when the row is read, not when it is written.
            builder.Property(x => x.Filter)
            .HasColumnType("jsonb")
            .HasConversion(
                    v => v.ToIndentedJson(),
                    v => JObject.Parse(v));
        }
    }

    /// <summary>
    /// Context holding only the handler set; it can be built either from injected options or
    /// straight from a connection string.
    /// </summary>
    public class EventProcessHandlerContext : DbContext
    {
        public DbSet<EventProcessHandlerEntity> EventProcessHandlerCollection { get; set; }

        public EventProcessHandlerContext(DbContextOptions<EventProcessHandlerContext> options)
            : base(options) { }

        /// <summary>
        /// Builds Npgsql options with the lower-case naming convention, so unmapped columns take
        /// the property name in lower case with no separators, e.g. a property CreatedAt maps to
        /// createdat.
        /// </summary>
        public EventProcessHandlerContext(string connection)
            : base(new DbContextOptionsBuilder<EventProcessHandlerContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        { }

        /// <summary>
        /// With these three conventions removed, the EF model no longer takes nullability from
        /// [Required] or column lengths from [MaxLength] or [StringLength]. The attributes on the
        /// entities then act only as data-annotation validation.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }

        /// <summary>
        /// The entity mapping comes only from the configuration class, so table, key and jsonb
        /// conversion changes belong there.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new EventProcessHandlerEntityConfiguration());
        }
    }

    /// <summary>
    /// Repository for handler rows with a long key; the base receives the handler ModelConfig and
    /// obtains contexts through CreateContext.
    /// </summary>
    public class EventProcessHandlerRepository : BaseCRUDSimpleRepository<EventProcessHandlerEntity, long>
    {
        /// <summary>
        /// Connection string already passed through WithErrorDetail; it is set once in the
        /// constructor and reused for every context.
        /// </summary>
        private readonly string _connection;

        public EventProcessHandlerRepository(string connection) : base(EventProcessHandlerConfig.Value)
        {
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        /// <summary>
        /// Returns a new, undisposed context on every call, so each caller gets its own change
        /// tracker and disposal falls to the caller.
        /// </summary>
        public override DbContext CreateContext()
        {
            return new EventProcessHandlerContext(_connection);
        }
    }
}

namespace CRUD.Models.Event
{
    /// <summary>
    /// Metadata for the Event model: table, service type, long key named Id and the Simple
    /// repository type.
    /// </summary>
    public static class EventConfig
    {
        /// <summary>
        /// The nested Properties entry describes the shape of each item in an event's Properties
        /// array (16 fields, Description included), and Exposure is limited to Back, Front or Both.
        /// Handlers lists the 14 operations exposed for events. Changes here must be matched by the
        /// attributes on EventEntity.
        /// </summary>
        public static readonly ModelConfig Value = new()
        {
            Name = "Event",
            Table = "generic.events",
            ServiceType = "Events",
            KeyName = "Id",
            KeyType = "long",
            Type = "Simple",
            Properties =
            [
                new PropertyConfig { Name = "Name", Type = "string", IsRequired = true },
                new PropertyConfig { Name = "Description", Type = "string", IsRequired = true },
                new PropertyConfig
                {
                    Name = "Properties", Type = "JArray", IsRequired = true,
                    Properties =
                    [
                        new PropertyConfig { Name = "Name", Type = "string", IsRequired = true },
                        new PropertyConfig { Name = "Type", Type = "string", IsRequired = true },
                        new PropertyConfig { Name = "IsRequired", Type = "bool" },
                        new PropertyConfig { Name = "Enums", Type = "JArray" },
                        new PropertyConfig { Name = "Pattern", Type = "string" },
                        new PropertyConfig { Name = "PatternErrorMessage", Type = "string" },
                        new PropertyConfig { Name = "Min", Type = "int?" },
                        new PropertyConfig { Name = "MinErrorMessage", Type = "string" },
                        new PropertyConfig { Name = "Max", Type = "int?" },
                        new PropertyConfig { Name = "MaxErrorMessage", Type = "string" },
                        new PropertyConfig { Name = "MinLength", Type = "int?" },
                        new PropertyConfig { Name = "MinLengthErrorMessage", Type = "string" },
                        new PropertyConfig { Name = "MaxLength", Type = "int?" },
                        new PropertyConfig { Name = "MaxLengthErrorMessage", Type = "string" },
                        new PropertyConfig { Name = "Description", Type = "string" },
                        new PropertyConfig { Name = "Properties", Type = "JArray" }
                    ]
                },
                new PropertyConfig { Name = "Exposure", Type = "string", IsRequired = true, Enums = ["Back", "Front", "Both"] },
                new PropertyConfig { Name = "Layer", Type = "string", IsRequired = true }

            ],
            Handlers =
            [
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
            ]
        };
    }
}

namespace CRUD.Models.Event
{
    /// <summary>
    /// Event row: a named, described event with a JSON list of property definitions, an exposure
    /// setting and a layer.
    /// </summary>
    public class EventEntity : IEntity<long>
    {
        public long Id { get; set; }

        [Required]
        public required string Name { get; set; }

        [Required]
        public required string Description { get; set; }

        /// <summary>
        /// The Properties attribute carries the same item schema as the nested list in EventConfig,
        /// as JSON with an empty Enums array per entry. Edit both together when an item field is
        /// added or renamed.
        /// </summary>
        [Required]
        [Properties("[{\"Name\":\"Name\",\"Type\":\"string\",\"IsRequired\":true,\"Enums\":[]},{\"Name\":\"Type\",\"Type\":\"string\",\"IsRequired\":true,\"Enums\":[]},{\"Name\":\"IsRequired\",\"Type\":\"bool\",\"Enums\":[]},{\"Name\":\"Enums\",\"Type\":\"JArray\",\"Enums\":[]},{\"Name\":\"Pattern\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"PatternErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Min\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MinErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Max\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MaxErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"MinLength\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MinLengthErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"MaxLength\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MaxLengthErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Description\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Properties\",\"Type\":\"JArray\",\"Enums\":[]}]")]
        public required JArray Properties { get; set; }

        /// <summary>
        /// AllowedValues accepts only an exact match of one of the three strings, e.g. Front passes
        /// while front or an empty string fails validation.
        /// </summary>
        [Required]
        [AllowedValues("Back", "Front", "Both")]
        public required string Exposure { get; set; }

        [Required]
        public required string Layer { get; set; }
    }

    /// <summary>
    /// Maps events onto their table, keyed by Id in column id, with Properties stored as jsonb.
    /// </summary>
    public class EventEntityConfiguration : IEntityTypeConfiguration<EventEntity>
    {
        public void Configure(EntityTypeBuilder<EventEntity> builder)
        {
            builder.ToTable("generic.events");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");
            // Same round trip as the handler Filter, but read back with JArray.Parse: a stored
            // value that is a JSON object instead of an array fails on load.
            builder.Property(x => x.Properties)
            .HasColumnType("jsonb")
            .HasConversion(
                    v => v.ToIndentedJson(),
                    v => JArray.Parse(v));
        }
    }
    /// <summary>
    /// Event context: same two construction paths and the same removed conventions as the handler
    /// context, applied to EventEntity.
    /// </summary>
    public class EventContext : DbContext
    {
        public DbSet<EventEntity> EventCollection { get; set; }

        public EventContext(DbContextOptions<EventContext> options)
            : base(options) { }

        public EventContext(string connection)
            : base(new DbContextOptionsBuilder<EventContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        { }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new EventEntityConfiguration());
        }
    }

    /// <summary>
    /// Event repository; the base gets EventConfig.Value, so its metadata and this context describe
    /// the same table and key.
    /// </summary>
    public class EventRepository : BaseCRUDSimpleRepository<EventEntity, long>
    {
        private readonly string _connection;

        /// <summary>
        /// The connection is normalized here once rather than in every CreateContext call.
        /// </summary>
        public EventRepository(string connection) : base(EventConfig.Value)
        {
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        public override DbContext CreateContext()
        {
            return new EventContext(_connection);
        }
    }
}

namespace CRUD.Models.EnvironmentValue
{
    /// <summary>
    /// Environment value row: a value identified by Group and Name, with optional value and
    /// timestamps.
    /// </summary>
    public class EnvironmentValueEntity : IEntity<long>
    {
        public long Id { get; set; }

        [Required]
        public required string Group { get; set; }

        [Required]
        public required string Name { get; set; }

        /// <summary>
        /// Nullable, so a row can exist with a group and name but no value.
        /// </summary>
        public string? Value { get; set; }

        /// <summary>
        /// Neither timestamp is set anywhere in this code; with the context's lower-case convention
        /// they map to createdat and updatedat.
        /// </summary>
        public DateTime? CreatedAt { get; set; }

        public DateTime? UpdatedAt { get; set; }
    }

    /// <summary>
    /// Environment value context, built the same way as the other contexts, with its mapping taken
    /// from EnvironmentValueEntityConfiguration.
    /// </summary>
    public class EnvironmentValueContext : DbContext
    {
        public DbSet<EnvironmentValueEntity> EnvironmentValueCollection { get; set; }

        public EnvironmentValueContext(DbContextOptions<EnvironmentValueContext> options)
            : base(options) { }

        public EnvironmentValueContext(string connection)
            : base(new DbContextOptionsBuilder<EnvironmentValueContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        { }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new EnvironmentValueEntityConfiguration());
        }
    }
}

namespace CRUD.Models.CRUDModel
{
    /// <summary>
    /// Metadata for the CRUDModel model, whose rows themselves describe CRUD models: table, layer,
    /// key, repository type and exposed operations.
    /// </summary>
    public static class CRUDModelConfig
    {
        /// <summary>
        /// Type is limited to Simple or DapperSimple. Handlers on a stored model may use 17 names,
        /// including QueryProperties, UpdateBulk and DeleteBulk. The Handlers list at the end
        /// covers only the 14 operations served for CRUDModel rows themselves. The nested
        /// Properties schema has 15 item fields and no Description, unlike the event one.
        /// </summary>
        public static readonly ModelConfig Value = new()
        {
            Name = "CRUDModel",
            Table = "generic.crud_models",
            ServiceType = "CRUDModels",
            KeyName = "Id",
            KeyType = "long",
            Type = "Simple",
            Properties =
            [
                new PropertyConfig { Name = "Layer", Type = "string", IsRequired = true },
                new PropertyConfig { Name = "Name", Type = "string", IsRequired = true },
                new PropertyConfig { Name = "Table", Type = "string", IsRequired = true },
                new PropertyConfig { Name = "ConfigTable", Type = "string" },
                new PropertyConfig { Name = "Database", Type = "string" },
                new PropertyConfig { Name = "ExternalTable", Type = "bool" },
                new PropertyConfig { Name = "ServiceType", Type = "string", IsRequired = true },
                new PropertyConfig { Name = "Type", Type = "string", IsRequired = true, Enums = ["Simple", "DapperSimple"] },
                new PropertyConfig { Name = "KeyName", Type = "string", IsRequired = true },
                new PropertyConfig { Name = "KeyType", Type = "string", IsRequired = true },
                new PropertyConfig { Name = "Identity", Type = "bool", IsRequired = true },
                new PropertyConfig
                {
                    Name = "Properties", Type = "JArray", IsRequired = true,
                    Properties =
                    [
                        new PropertyConfig { Name = "Name", Type = "string", IsRequired = true },
                        new PropertyConfig { Name = "Type", Type = "string", IsRequired = true },
                        new PropertyConfig { Name = "IsRequired", Type = "bool" },
                        new PropertyConfig { Name = "Enums", Type = "JArray" },
                        new PropertyConfig { Name = "Pattern", Type = "string" },
                        new PropertyConfig { Name = "PatternErrorMessage", Type = "string" },
                        new PropertyConfig { Name = "Min", Type = "int?" },
                        new PropertyConfig { Name = "MinErrorMessage", Type = "string" },
                        new PropertyConfig { Name = "Max", Type = "int?" },
                        new PropertyConfig { Name = "MaxErrorMessage", Type = "string" },
                        new PropertyConfig { Name = "MinLength", Type = "int?" },
                        new PropertyConfig { Name = "MinLengthErrorMessage", Type = "string" },
                        new PropertyConfig { Name = "MaxLength", Type = "int?" },
                        new PropertyConfig { Name = "MaxLengthErrorMessage", Type = "string" },
                        new PropertyConfig { Name = "Properties", Type = "JArray" }
                    ]
                },
                new PropertyConfig
                {
                    Name = "Handlers", Type = "JArray", IsRequired = true,
                    Enums =
                    [
                        "Add",
                        "AddList",
                        "Get",
                        "GetAll",
                        "GetList",
                        "QueryFilter",
                        "QueryFilterFirst",
                        "QueryFilterSingle",
                        "Update",
                        "QueryProperties",
                        "UpdateList",
                        "Delete",
                        "DeleteAll",
                        "DeleteList",
                        "Config",
                        "UpdateBulk",
                        "DeleteBulk"
                    ]
                },
                new PropertyConfig { Name = "Unique", Type = "JArray" }
            ],
            Handlers =
            [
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
            ]
        };
    }
}

namespace CRUD.Models.CRUDModel
{
    /// <summary>
    /// Stored definition of a CRUD model, mirroring CRUDModelConfig field for field.
    /// </summary>
    public class CRUDModelEntity : IEntity<long>
    {
        public long Id { get; set; }

        [Required]
        public required string Layer { get; set; }

        [Required]
        public required string Name { get; set; }

        [Required]
        public required string Table { get; set; }

        public string? ConfigTable { get; set; }

        public string? Database { get; set; }

        /// <summary>
        /// The C# required modifier forces every object initializer to set this bool, even though
        /// it carries no [Required] attribute.
        /// </summary>
        public required bool ExternalTable { get; set; }

        [Required]
        public required string ServiceType { get; set; }

        /// <summary>
        /// Only the exact strings Simple or DapperSimple pass validation, matching the Enums in
        /// CRUDModelConfig.
        /// </summary>
        [Required]
        [AllowedValues("Simple", "DapperSimple")]
        public required string Type { get; set; }

        [Required]
        public required string KeyName { get; set; }

        [Required]
        public required string KeyType { get; set; }

        /// <summary>
        /// Whether the key is an identity column; it must be given when a definition is created.
        /// </summary>
        [Required]
        public required bool Identity { get; set; }

        /// <summary>
        /// Same item schema JSON as on EventEntity minus the Description entry; keep it in step
        /// with the nested list in CRUDModelConfig.
        /// </summary>
        [Required]
        [Properties("[{\"Name\":\"Name\",\"Type\":\"string\",\"IsRequired\":true,\"Enums\":[]},{\"Name\":\"Type\",\"Type\":\"string\",\"IsRequired\":true,\"Enums\":[]},{\"Name\":\"IsRequired\",\"Type\":\"bool\",\"Enums\":[]},{\"Name\":\"Enums\",\"Type\":\"JArray\",\"Enums\":[]},{\"Name\":\"Pattern\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"PatternErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Min\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MinErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Max\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MaxErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"MinLength\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MinLengthErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"MaxLength\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MaxLengthErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Properties\",\"Type\":\"JArray\",\"Enums\":[]}]")]
        public required JArray Properties { get; set; }

        /// <summary>
        /// The names listed here are the same 17 as the Handlers Enums in CRUDModelConfig; a name
        /// added in one place must be added in the other.
        /// </summary>
        [Required]
        [AllowedValues(
            "Add",
            "AddList",
            "Get",
            "GetAll",
            "GetList",
            "QueryFilter",
            "QueryFilterFirst",
            "QueryFilterSingle",
            "Update",
            "QueryProperties",
            "UpdateList",
            "Delete",
            "DeleteAll",
            "DeleteList",
            "Config",
            "UpdateBulk",
            "DeleteBulk"
        )]
        public required JArray Handlers { get; set; }

        /// <summary>
        /// Optional JSON array; null when a model defines no Unique entry.
        /// </summary>
        public JArray? Unique { get; set; }
    }
}
