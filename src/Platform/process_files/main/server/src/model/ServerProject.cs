/*
 * Describes the ServerProject model, which links a server to a project through ServerId and
 * ProjectId, in two parallel forms. ServerProjectConfig is a ModelConfig naming the table, the
 * long Id key, the Dapper-based service type, the property list and the operation names. The
 * entity, its configuration and the context map the same table through Entity Framework Core with
 * Npgsql. Both forms must agree on table name, key and columns when either is changed.
 */
namespace CRUD.ServerProject
{
    using System;
    using SAL.API;
    using System.Net.Http;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Metadata.Builders;
    using Npgsql.EntityFrameworkCore.PostgreSQL;
    using SAL.API.Schema;
    using SAL.CRUD.Core;
    using SAL.CRUD.Core.Definitions;
    using SAL.CRUD.Core.Implementations.Validation;
    using SAL.Infrastructure;
    using Newtonsoft.Json.Linq;
    using System.Text.Json;
    using ELTATIX.Common;

    public static class ServerProjectConfig
    {
        /// <summary>
        /// KeyName and KeyType must match ServerProjectEntity.Id, a long. ServerId and ProjectId
        /// are marked required, while both timestamps may be null. Handlers lists fourteen
        /// operation names for this model.
        /// </summary>
        public static readonly SAL.CRUD.Core.Settings.ModelConfig Value = new SAL.CRUD.Core.Settings.ModelConfig
        {
            Name = "ServerProject",
            Table = "hub.server_projects",
            ServiceType = "ServerProjects",
            KeyName = "Id",
            KeyType = "long",
            Type = "DapperSimple",
            Properties = new PropertyConfig[]
            {
                new PropertyConfig { Name = "ServerId", Type = "long", IsRequired = true },
                new PropertyConfig { Name = "ProjectId", Type = "long", IsRequired = true },
                new PropertyConfig { Name = "CreatedAt", Type = "DateTime?" },
                new PropertyConfig { Name = "UpdatedAt", Type = "DateTime?" }
            },
            Handlers = new string[] { "Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config" }
        };
    }

    /// <summary>
    /// Implements IEntity&lt;long&gt; with Id as the key. The four remaining properties mirror, by
    /// name and type, the PropertyConfig entries in ServerProjectConfig.
    /// </summary>
    public class ServerProjectEntity : IEntity<long>
    {
        public long Id { get; set; }

        
public long ServerId { get; set; }
public long ProjectId { get; set; }
public DateTime? CreatedAt { get; set; }
public DateTime? UpdatedAt { get; set; }
    }

    public class ServerProjectEntityConfiguration : IEntityTypeConfiguration<ServerProjectEntity>
    {
        public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<ServerProjectEntity> builder)
        {
            // The table string is the same one used in ServerProjectConfig.Table, so renaming the
            // table means changing both.
            builder.ToTable("hub.server_projects");
            builder.HasKey(x => x.Id);
            // Id gets an explicit lower-case column name. The other columns rely on the lower-case
            // naming convention set in the connection-string constructor.
            builder.Property(x => x.Id).HasColumnName("id");
            // ToUtc is applied both when writing to and when reading from the database, so
            // CreatedAt values come back normalised to UTC. UpdatedAt on the next line follows the
            // same rule.
            builder.Property(x => x.CreatedAt).HasConversion(time => SAL.API.DateTimeHelper.ToUtc(time),time => SAL.API.DateTimeHelper.ToUtc(time));
            builder.Property(x => x.UpdatedAt).HasConversion(time => SAL.API.DateTimeHelper.ToUtc(time),time => SAL.API.DateTimeHelper.ToUtc(time));

        }
    }

    public class ServerProjectContext : DbContext
    {
        public DbSet<ServerProjectEntity> ServerProjectCollection { get; set; }

        /// <summary>
        /// Used when options are supplied from outside, for example by dependency injection. The
        /// naming convention then depends on those options.
        /// </summary>
        public ServerProjectContext(DbContextOptions<ServerProjectContext> options) : base(options) { }

        /// <summary>
        /// Builds Npgsql options from a raw connection string and adds the lower-case naming
        /// convention, so property names map to lower-case columns.
        /// </summary>
        public ServerProjectContext(string connection) : base(new DbContextOptionsBuilder<ServerProjectContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Applies the mapping from ServerProjectEntityConfiguration. Without it the table
            // name, key column and UTC conversions would not be used.
            modelBuilder.ApplyConfiguration(new ServerProjectEntityConfiguration());
        }
    }
}
