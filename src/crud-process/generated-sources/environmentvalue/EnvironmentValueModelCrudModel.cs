/*
 * Persistence for environment values, made of a static model description, an entity with its EF
 * Core mapping and context, and a Dapper-based repository that converts JSON models to entities
 * and back. The repository passes EnvironmentValueConfig.Value to its base class and provides what
 * the base needs: new Npgsql connections, new EF contexts, and the JSON conversions for create,
 * update, bulk update and read. All of these are built from the single connection string given to
 * the repository.
 */
using SAL.API.Schema;
using SAL.CRUD.Core.Settings;
using System;
using System.Buffers;
using SAL.CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using SAL.API;
using SAL.CRUD.Core;
using SAL.CRUD.Core.Implementations;
using System.Linq;
using Newtonsoft.Json.Schema;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CRUD.EnvironmentValue
{
    public static class EnvironmentValueConfig
    {
        /// <summary>
        /// Only Group and Name are marked required. Id is not listed among Properties; it is named
        /// as the key through KeyName and KeyType instead. Handlers lists fourteen operation names.
        /// </summary>
        public static readonly ModelConfig Value = new()
        {
            Name = "EnvironmentValue",
            Table = "generic.environment_values",
            ServiceType = "EnvironmentValues",
            KeyName = "Id", KeyType = "long",
            Type = "DapperSimple",
            Properties = new PropertyConfig[] {
                new() { Name = "Group", Type = "string", IsRequired = true },
                new() { Name = "Name", Type = "string", IsRequired = true },
                new() { Name = "Value", Type = "string" },
                new() { Name = "CreatedAt", Type = "DateTime?" },
                new() { Name = "UpdatedAt", Type = "DateTime?" }
            },
            Handlers = ["Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config"]
        };
    }

    public class EnvironmentValueEntity : IEntity<long>
    {              
        /// <summary>
        /// Уникальный технический идентификатор Значения параметра.
        /// </summary>
        public long Id { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }

    public class EnvironmentValueEntityConfiguration : IEntityTypeConfiguration<EnvironmentValueEntity>
    {
        /// <summary>
        /// Only Id gets an explicit column name; the other properties rely on the lowercase naming
        /// convention set up in the context, so for example CreatedAt maps to createdat.
        /// </summary>
        public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<EnvironmentValueEntity> builder)
        {
            builder.ToTable("generic.environment_values");
                
            builder.HasKey(x => x.Id);
                builder.Property(x => x.Id).HasColumnName("id");
            // Both timestamps pass through ToUtc when written and again when read.
            builder.Property(x => x.CreatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
            builder.Property(x => x.UpdatedAt).HasConversion(time => time.ToUtc(), time => time.ToUtc());
        }
    }
    
    public class EnvironmentValueContext : DbContext
    {
        public DbSet<EnvironmentValueEntity> EnvironmentValueCollection { get; set; }
        
        public EnvironmentValueContext(DbContextOptions<EnvironmentValueContext> options)
            : base(options) { }

        /// <summary>
        /// Builds Npgsql options from a raw connection string and lowercases names. The repository
        /// uses this constructor; the options constructor above serves callers that already have
        /// configured options.
        /// </summary>
        public EnvironmentValueContext(string connection)
            : base(new DbContextOptionsBuilder<EnvironmentValueContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options) { }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new EnvironmentValueEntityConfiguration());
        }
    }

    public class EnvironmentValueRepository : BaseCRUDDapperSimpleRepository<EnvironmentValueEntity, long>
    {
        private readonly string _connection;
        public EnvironmentValueRepository(string connection) : base(EnvironmentValueConfig.Value)
        {
            _connection = connection;
        }

        /// <summary>
        /// Each call returns a new connection object that has not been opened yet, and the caller
        /// is left to open and dispose it.
        /// </summary>
        public override NpgsqlConnection CreateConnection()
        {
            
            return new NpgsqlConnection(_connection);
        }

        public override DbContext CreateContext()
        {
            return new EnvironmentValueContext(_connection);
        }

        protected override EnvironmentValueEntity CreateEntity(JObject model)
        {
            // Id is not read from the model, so a new entity starts with Id 0. Keys missing from
            // the model leave their properties null.
            var entity = new EnvironmentValueEntity
            {
                Group = model.Value<string>("Group"),
                Name = model.Value<string>("Name"),
                Value = model.Value<string>("Value"),
                CreatedAt = model.Value<DateTime?>("CreatedAt"),
                UpdatedAt = model.Value<DateTime?>("UpdatedAt")
            };

            return entity;
        }

        protected override EnvironmentValueEntity UpdateEntity(JObject model, EnvironmentValueEntity entity)
        {
            // Only keys present in the model are applied. For example, {"Value":"x"} changes Value
            // and keeps Group and Name, while {"Value":null} sets Value to null. Id is never
            // changed here.
            if (model.ContainsKey("Group")) entity.Group = model.Value<string>("Group");
            if (model.ContainsKey("Name")) entity.Name = model.Value<string>("Name");
            if (model.ContainsKey("Value")) entity.Value = model.Value<string>("Value");
            if (model.ContainsKey("CreatedAt")) entity.CreatedAt = model.Value<DateTime?>("CreatedAt");
            if (model.ContainsKey("UpdatedAt")) entity.UpdatedAt = model.Value<DateTime?>("UpdatedAt");
            return entity;
        }

        protected override EnvironmentValueEntity[] UpdateEntities(JObject[] models, EnvironmentValueEntity[] entities)
        {
            foreach (var entity in entities)
            {
                // Models are matched to entities by Id. If two models share an Id, only the first
                // one is used. The loop expects every entity to have a model with its Id.
                var model = models.FirstOrDefault(x => x.Value<long>("Id") == entity.Id);
                UpdateEntity(model, entity);
            }
            return entities;
        }

        protected override JObject ToModel(EnvironmentValueEntity entity, string[] returnProperties)
        {
            var model = new JObject();
            // A null returnProperties returns every field. Otherwise only the listed names are
            // returned, compared case-sensitively: ["Id","Name"] gives {Id, Name}, and "name"
            // would match nothing.
            if (returnProperties == null || returnProperties.Contains("Id")) model["Id"] = entity.Id;
            if (returnProperties == null || returnProperties.Contains("Group")) model["Group"] = entity.Group;
            if (returnProperties == null || returnProperties.Contains("Name")) model["Name"] = entity.Name;
            if (returnProperties == null || returnProperties.Contains("Value")) model["Value"] = entity.Value;
            if (returnProperties == null || returnProperties.Contains("CreatedAt")) model["CreatedAt"] = entity.CreatedAt;
            if (returnProperties == null || returnProperties.Contains("UpdatedAt")) model["UpdatedAt"] = entity.UpdatedAt;
            return model;
        }
    }   
}
