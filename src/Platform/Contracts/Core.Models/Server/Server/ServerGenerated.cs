/*
 * Maps the server table for two access paths that share one connection string. ServerConfig feeds
 * the Dapper-based base repository, while ServerContext with ServerEntityConfiguration gives an
 * Entity Framework model over the same table through Npgsql. ServerRepository adjusts the
 * connection string once in its constructor and hands out a new connection or context on each
 * call. Column names come from the lowercase naming convention, except Id, which is mapped
 * explicitly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using CRUD.Core;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations;
using CRUD.Core.Settings;
using SAL.Abstractions;
using ProcessHandler.Core;




namespace CRUD.Models.Server
{
    public static class ServerConfig
    {
        public static readonly CRUD.Core.Settings.ModelConfig Value = new CRUD.Core.Settings.ModelConfig
        {
            Name = "Server",
            Table = "hub.servers",
            ServiceType = "Servers",
            KeyName = "Id",
            KeyType = "long",
            Type = "DapperSimple",
            Properties = new SAL.Schema.PropertyConfig[]
            {
                new SAL.Schema.PropertyConfig{ Name = "Name", Type = "string", IsRequired = true },
                new SAL.Schema.PropertyConfig{ Name = "Address", Type = "string", IsRequired = true },
                new SAL.Schema.PropertyConfig{ Name = "Description", Type = "string" },
                new SAL.Schema.PropertyConfig{ Name = "CreatedAt", Type = "DateTime?" },
                new SAL.Schema.PropertyConfig{ Name = "UpdatedAt", Type = "DateTime?" },
            },
            Handlers = ["Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config"]
        };
    }

    public class ServerEntity: IEntity<long>
    {
        public long Id { get; set; }

        
        [Required]
        public string Name{ get; set; }

        
        /// <summary>
        /// Required on a string rejects null, empty and whitespace-only values under its default
        /// settings, unlike Required on a number.
        /// </summary>
        [Required]
        public string Address{ get; set; }

        public string Description{ get; set; }

        public DateTime? CreatedAt{ get; set; }

        
        public DateTime? UpdatedAt{ get; set; }

        
    }

    public class ServerEntityConfiguration: IEntityTypeConfiguration<ServerEntity>
    {
        public void Configure(EntityTypeBuilder<ServerEntity> builder)
        {
            builder.ToTable("hub.servers");
            builder.HasKey(x => x.Id);
            // Other properties take their column from the lowercase convention, so CreatedAt maps
            // to createdat; Id is pinned to id here.
            builder.Property(x => x.Id).HasColumnName("id");
            
            // The same ToUtc call runs when writing and when reading, so a value goes through the
            // same step in both directions.
            builder.Property(x => x.CreatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
            builder.Property(x => x.UpdatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
            
        }
    }

    public class ServerContext: DbContext
    {
        public DbSet<ServerEntity> ServerCollection{get;set;}

        public ServerContext(DbContextOptions<ServerContext> options):base(options)
        {
        }

        /// <summary>
        /// Used by the repository; this builder wires Npgsql and the lowercase naming convention,
        /// which the options-based constructor leaves to its caller.
        /// </summary>
        public ServerContext(string connection):base(new DbContextOptionsBuilder<ServerContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // With these conventions removed, [Required] and length attributes no longer shape the
            // EF model, so Name and Address are not made non-nullable or length-limited columns by
            // EF itself.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            
            modelBuilder.ApplyConfiguration(new ServerEntityConfiguration());
            
        }
    }

    public class ServerRepository: BaseCRUDDapperSimpleRepository<ServerEntity, long>
    {
        private readonly string _connection;

        public ServerRepository(string connection):base(ServerConfig.Value)
        {
            // Both CreateConnection and CreateContext read this adjusted string, so the change
            // applies to the Dapper and EF paths alike.
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        public override Npgsql.NpgsqlConnection CreateConnection()
        {
            return new Npgsql.NpgsqlConnection(_connection);
        }

        public override DbContext CreateContext()
        {
            return new ServerContext(_connection);
        }
    }
}
