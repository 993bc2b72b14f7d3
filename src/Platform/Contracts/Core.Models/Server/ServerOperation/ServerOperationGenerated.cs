/*
 * Maps server operation records, each tied to a ServerId with a Type and a Status, for two paths.
 * The Dapper-based base repository reads ServerOperationConfig, and Entity Framework uses
 * ServerOperationContext with its entity configuration. ServerOperationRepository adjusts the
 * connection string once and builds a new Npgsql connection or context from it per call. The
 * config's property list and the entity's attributes describe the same columns, so they must
 * change together.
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




namespace CRUD.Models.ServerOperation
{
    public static class ServerOperationConfig
    {
        /// <summary>
        /// Status accepts four strings, the same set the entity's AllowedValues lists; ContourId is
        /// optional here ("long?") and carries no required flag.
        /// </summary>
        public static readonly CRUD.Core.Settings.ModelConfig Value = new CRUD.Core.Settings.ModelConfig
        {
            Name = "ServerOperation",
            Table = "hub.server_operations",
            ServiceType = "ServerOperations",
            KeyName = "Id",
            KeyType = "long",
            Type = "DapperSimple",
            Properties = new SAL.Schema.PropertyConfig[]
            {
                new SAL.Schema.PropertyConfig{ Name = "ServerId", Type = "long", IsRequired = true },
                new SAL.Schema.PropertyConfig{ Name = "ContourId", Type = "long?" },
                new SAL.Schema.PropertyConfig{ Name = "Type", Type = "string", IsRequired = true },
                new SAL.Schema.PropertyConfig{ Name = "Status", Type = "string", IsRequired = true, Enums = new object[] { @"running", @"succeeded", @"failed", @"aborted" }},
                new SAL.Schema.PropertyConfig{ Name = "Summary", Type = "string" },
                new SAL.Schema.PropertyConfig{ Name = "LogFile", Type = "string" },
                new SAL.Schema.PropertyConfig{ Name = "ProcessId", Type = "long?" },
                new SAL.Schema.PropertyConfig{ Name = "FinishedAt", Type = "DateTime?" },
                new SAL.Schema.PropertyConfig{ Name = "CreatedAt", Type = "DateTime?" },
                new SAL.Schema.PropertyConfig{ Name = "UpdatedAt", Type = "DateTime?" },
            },
            Handlers = ["Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config"]
        };
    }

    public class ServerOperationEntity: IEntity<long>
    {
        public long Id { get; set; }

        
        /// <summary>
        /// 0 is accepted by Required on a long, because the attribute only rejects null and a long
        /// is never null.
        /// </summary>
        [Required]
        public long ServerId{ get; set; }

        public long? ContourId{ get; set; }

        
        [Required]
        public string Type{ get; set; }

        
        /// <summary>
        /// Both attributes apply: null or empty fails Required, and any string outside the four,
        /// such as "Running", fails AllowedValues.
        /// </summary>
        [Required]        [AllowedValues(@"running", @"succeeded", @"failed", @"aborted")]
        public string Status{ get; set; }

        public string Summary{ get; set; }

        public string LogFile{ get; set; }

        public long? ProcessId{ get; set; }

        public DateTime? FinishedAt{ get; set; }

        public DateTime? CreatedAt{ get; set; }

        
        public DateTime? UpdatedAt{ get; set; }

        
    }

    public class ServerOperationEntityConfiguration: IEntityTypeConfiguration<ServerOperationEntity>
    {
        public void Configure(EntityTypeBuilder<ServerOperationEntity> builder)
        {
            builder.ToTable("hub.server_operations");
            builder.HasKey(x => x.Id);
            // Only Id gets an explicit column; ServerId, LogFile and the rest take the lowercase
            // convention, so ProcessId becomes processid.
            builder.Property(x => x.Id).HasColumnName("id");
            
            // All three nullable timestamps, FinishedAt included, pass through ToUtc on write and
            // on read.
            builder.Property(x => x.FinishedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
            builder.Property(x => x.CreatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
            builder.Property(x => x.UpdatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
            
        }
    }

    public class ServerOperationContext: DbContext
    {
        public DbSet<ServerOperationEntity> ServerOperationCollection{get;set;}

        public ServerOperationContext(DbContextOptions<ServerOperationContext> options):base(options)
        {
        }

        /// <summary>
        /// Builds its own options: Npgsql on the given string plus the lowercase naming convention
        /// that the column mapping relies on.
        /// </summary>
        public ServerOperationContext(string connection):base(new DbContextOptionsBuilder<ServerOperationContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Stops [Required] from making Type and Status non-nullable in the EF model, and keeps
            // length attributes from setting column lengths there.
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.RequiredPropertyAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.MaxLengthAttributeConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.StringLengthAttributeConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            
            modelBuilder.ApplyConfiguration(new ServerOperationEntityConfiguration());
            
        }
    }

    public class ServerOperationRepository: BaseCRUDDapperSimpleRepository<ServerOperationEntity, long>
    {
        private readonly string _connection;

        public ServerOperationRepository(string connection):base(ServerOperationConfig.Value)
        {
            // The adjusted string is stored once and reused by both factory methods below.
            _connection = ConnectionStrings.WithErrorDetail(connection);
        }

        public override Npgsql.NpgsqlConnection CreateConnection()
        {
            // Returns a new, unopened connection on each call; the repository keeps no reference
            // to it.
            return new Npgsql.NpgsqlConnection(_connection);
        }

        public override DbContext CreateContext()
        {
            return new ServerOperationContext(_connection);
        }
    }
}
