/*
 * Describes the CRUD model that stores the definitions of other CRUD models, and maps that model
 * to the generic.crud_models table through Entity Framework Core on PostgreSQL. CRUDModelConfig
 * holds the runtime metadata: the field list, required flags, allowed values and enabled handlers.
 * CRUDModelEntity is the row shape, and CRUDModelEntityConfiguration maps its key and its two JSON
 * columns. CRUDModelContext applies that configuration when EF builds its model, so the mapping
 * takes effect only through the context.
 */
namespace CRUD.CRUDModel
{
    using SAL.API;
    using SAL.API.Schema;
    using SAL.CRUD.Core.Definitions;
    using SAL.CRUD.Core.Settings;
    using SAL.CRUD.Core.Syntax.Common;
    using SAL.Infrastructure;
    using Newtonsoft.Json.Schema;
    using Newtonsoft.Json.Linq;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Design;
    using Microsoft.EntityFrameworkCore.Metadata.Builders;
    using Npgsql;
    using System.Linq.Expressions;

    /// <summary>
    /// Builds the descriptor once, in the static constructor, so every reader of Value shares the
    /// same instance.
    /// </summary>
    public static class CRUDModelConfig
    {
        public static readonly ModelConfig Value;

        static CRUDModelConfig()
        {
            // Properties describes the fields of a stored model definition, and the nested
            // Properties under "Properties" describes one field entry. For example, an entry
            // {"Name":"Layer","Type":"string","IsRequired":true} matches that inner shape. The
            // top-level Handlers array lists the handler names turned on for this model. The Enums
            // on the "Handlers" property lists the names a stored definition may use, and it also
            // includes QuerySql and UpdateAll.
            Value = new ModelConfig
            {
                Name = "CRUDModel",
                Table = "generic.crud_models",
                ServiceType = "CRUDModels",
                KeyName = "Id",
                KeyType = "long",
                Type = "Simple",
                Properties = new PropertyConfig[]
                {
                    new PropertyConfig { Name = "Layer", Type = "string", IsRequired = true },
                    new PropertyConfig { Name = "Name", Type = "string", IsRequired = true },
                    new PropertyConfig { Name = "Table", Type = "string", IsRequired = true },
                    new PropertyConfig { Name = "ConfigTable", Type = "string", IsRequired = false },
                    new PropertyConfig { Name = "Database", Type = "string", IsRequired = false },
                    new PropertyConfig { Name = "ExternalTable", Type = "bool", IsRequired = false },
                    new PropertyConfig { Name = "ServiceType", Type = "string", IsRequired = true },
                    new PropertyConfig { Name = "Type", Type = "string", IsRequired = true, Enums = new object[] { "Simple","DapperSimple" } },
                    new PropertyConfig { Name = "KeyName", Type = "string", IsRequired = true },
                    new PropertyConfig { Name = "KeyType", Type = "string", IsRequired = true },
                    new PropertyConfig { Name = "Identity", Type = "bool", IsRequired = true },
                    new PropertyConfig { Name = "Properties", Type = "JArray", IsRequired = true, Properties = new PropertyConfig[]
                    {
                            new PropertyConfig { Name = "Name", Type = "string", IsRequired = true },
                            new PropertyConfig { Name = "Type", Type = "string", IsRequired = true },
                            new PropertyConfig { Name = "IsRequired", Type = "bool", IsRequired = false },
                            new PropertyConfig { Name = "Enums", Type = "JArray", IsRequired = false },
                            new PropertyConfig { Name = "Pattern", Type = "string", IsRequired = false },
                            new PropertyConfig { Name = "PatternErrorMessage", Type = "string", IsRequired = false },
                            new PropertyConfig { Name = "Min", Type = "int?", IsRequired = false },
                            new PropertyConfig { Name = "MinErrorMessage", Type = "string", IsRequired = false },
                            new PropertyConfig { Name = "Max", Type = "int?", IsRequired = false },
                            new PropertyConfig { Name = "MaxErrorMessage", Type = "string", IsRequired = false },
                            new PropertyConfig { Name = "MinLength", Type = "int?", IsRequired = false },
                            new PropertyConfig { Name = "MinLengthErrorMessage", Type = "string", IsRequired = false },
                            new PropertyConfig { Name = "MaxLength", Type = "int?", IsRequired = false },
                            new PropertyConfig { Name = "MaxLengthErrorMessage", Type = "string", IsRequired = false },
                            new PropertyConfig { Name = "Properties", Type = "JArray", IsRequired = false },
                    }, },
                    new PropertyConfig { Name = "Handlers", Type = "JArray", IsRequired = true, Enums = new object[] { "Add","AddList","Get","GetAll","GetList","QueryFilter","QueryFilterFirst","QueryFilterSingle","QuerySql","Update","UpdateAll","UpdateList","Delete","DeleteAll","DeleteList","Config" } }
                }, 
                Handlers = ["Add","AddList","Delete","DeleteAll","DeleteList","Get","GetAll","GetList","QueryFilter","QueryFilterFirst","QueryFilterSingle","Update","UpdateList","Config"]
            };
        }
    }

    /// <summary>
    /// One row of generic.crud_models, with one scalar property for each scalar field declared in
    /// CRUDModelConfig; Id is the long key that matches KeyType.
    /// </summary>
    public class CRUDModelEntity : IEntity<long>
    {
        public long Id { get; set; }

        public string Layer { get; set; }

        public string Name { get; set; }

        public string Table { get; set; }

        public string ConfigTable { get; set; }

        public string Database { get; set; }

        public bool ExternalTable { get; set; }

        public string ServiceType { get; set; }

        public string Type { get; set; }

        public string KeyName { get; set; }

        public string KeyType { get; set; }

        public bool Identity { get; set; }

        /// <summary>
        /// Stored as a jsonb column and held in memory as a parsed JArray; the conversion is set up
        /// in CRUDModelEntityConfiguration.
        /// </summary>
        public JArray Properties { get; set; }

        public JArray Handlers { get; set; }

    }

    /// <summary>
    /// EF Core calls Configure while building the model; here it runs only because
    /// CRUDModelContext.OnModelCreating applies it.
    /// </summary>
    public class CRUDModelEntityConfiguration : IEntityTypeConfiguration<CRUDModelEntity>
    {
        public void Configure(EntityTypeBuilder<CRUDModelEntity> builder)
        {
            builder.ToTable("generic.crud_models");

            builder.HasKey(x => x.Id);

            // Pins the key column to lower-case "id" explicitly, whatever naming convention the
            // context uses.
            builder.Property(x => x.Id).HasColumnName("id");
            // The JArray is written as indented JSON text into a jsonb column and parsed back with
            // JArray.Parse on read. For example, [{"Name":"Layer"}] is stored as text and comes
            // back as a one-element JArray.
            builder.Property(x => x.Properties).HasColumnType("jsonb")
                .HasConversion(
                    (Expression<Func<JArray, string>>)(v => v.ToIndentedJson()),
                    (Expression<Func<string, JArray>>)(v => JArray.Parse(v))
                );

            // Same text round-trip as Properties, so a handler list such as ["Add","Get"] is
            // stored and read back as a two-element JArray.
            builder.Property(x => x.Handlers).HasColumnType("jsonb")
                .HasConversion(
                    (Expression<Func<JArray, string>>)(v => v.ToIndentedJson()),
                    (Expression<Func<string, JArray>>)(v => JArray.Parse(v))
                );
        }
    }

    public class CRUDModelContext : DbContext
    {
        /// <summary>
        /// Queries and changes to the crud_models rows go through this set.
        /// </summary>
        public DbSet<CRUDModelEntity> CRUDModelCollection { get; set; }

        public CRUDModelContext(DbContextOptions<CRUDModelContext> options) : base(options)
        {
        }

        /// <summary>
        /// Builds its own Npgsql options from a connection string, which allows use without
        /// dependency injection. This path also enables the lower-case naming convention for names
        /// that are not set explicitly.
        /// </summary>
        public CRUDModelContext(string connection) : base(new DbContextOptionsBuilder<CRUDModelContext>()
            .UseNpgsql(connection)
            .UseLowerCaseNamingConvention()
            .Options)
        {
        }

        /// <summary>
        /// Applies the entity configuration; without it the jsonb column types, the conversions and
        /// the key column name would not be applied.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new CRUDModelEntityConfiguration());
        }
    }
}
