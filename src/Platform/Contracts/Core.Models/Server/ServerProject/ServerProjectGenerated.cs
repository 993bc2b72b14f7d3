/*
 * Maps the link between a server and a project, stored as one row with its own Id plus ServerId
 * and ProjectId. The Dapper-based base repository reads ServerProjectConfig, and Entity Framework
 * uses ServerProjectContext. ServerProjectRepository adjusts the connection string once and builds
 * a new Npgsql connection or context from it on every call. The timestamps are the only columns
 * with value conversion; the rest are mapped by the lowercase naming convention.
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




namespace CRUD.Models.ServerProject
{
    public static class ServerProjectConfig
    {
        /// <summary>
        /// Both ids are required longs; since neither is nullable, the required flag and [Required]
        /// accept an unset 0 the same as a real id.
        /// </summary>
        public static readonly CRUD.Core.Settings.ModelConfig Value = new CRUD.Core.Settings.ModelConfig
        {
            Name = "ServerProject",
            Table = "hub.server_projects",
            ServiceType = "ServerProjects",
            KeyName = "Id",
            KeyType = "long",
            Type = "DapperSimple",
            Properties = new SAL.Schema.PropertyConfig[]
            {
                new SAL.Schema.PropertyConfig{ Name = "ServerId", Type = "long", IsRequired = true },
                new SAL.Schema.PropertyConfig{ Name = "ProjectId", Type = "long", IsRequired = true },
                new SAL.Schema.PropertyConfig{ Name = "CreatedAt", Type = "DateTime?" },
                new SAL.Schema.PropertyConfig{ Name = "UpdatedAt", Type = "DateTime?" },
            },
            Handlers = ["Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config"]
        };
    }

    public class ServerProjectEntity: IEntity<long>
    {
        public long Id { get; set; }

        
        [Required]
        public long ServerId{ get; set; }

        
        [Required]
        public long ProjectId{ get; set; }

        
        public DateTime? CreatedAt{ get; set; }

        
        public DateTime? UpdatedAt{ get; set; }

        
    }

    public class ServerProjectEntityConfiguration: IEntityTypeConfiguration<ServerProjectEntity>
    {
        public void Configure(EntityTypeBuilder<ServerProjectEntity> builder)
        {
            builder.ToTable("hub.server_projects");
            // The key is the surrogate Id alone, so the pair ServerId and ProjectId is not a key
            // in this mapping.
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");
            
            // Both directions call ToUtc, so CreatedAt and UpdatedAt get the same treatment
            // whether saved or loaded.
            builder.Property(x => x.CreatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
            builder.Property(x => x.UpdatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
            
        }
    }

    public class ServerProjectContext: DbContext
    {
        public DbSet<ServerProjectEntity> ServerProjectCollection{get;set;}

        public ServerProjectContext(DbContextOptions<ServerProjectContext> options):base(options)
        {
        }

        /// <summary>
        /// Npgsql plus the lowercase convention, so ServerId maps to serverid and ProjectId to
        /// projectid.
        /// </summary>
        public ServerProjectContext(string connection):base(new DbContextOptionsBuilder<ServerProjectContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Removing these three conventions keeps [Required], [MaxLength] and [StringLength]
            // from shaping column nullability or length in the EF model.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            
            modelBuilder.ApplyConfiguration(new ServerProjectEntityConfiguration());
            
        }
    }

    public class ServerProjectRepository: BaseCRUDDapperSimpleRepository<ServerProjectEntity, long>
    {
        private readonly string _connection;

        public ServerProjectRepository(string connection):base(ServerProjectConfig.Value)
        {
            // Stored after adjustment so the Dapper connection and the EF context use the
            // identical string.
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        public override Npgsql.NpgsqlConnection CreateConnection()
        {
            return new Npgsql.NpgsqlConnection(_connection);
        }

        public override DbContext CreateContext()
        {
            // A new context on each call, with its own change tracking; nothing is shared between
            // contexts handed out here.
            return new ServerProjectContext(_connection);
        }
    }
}
