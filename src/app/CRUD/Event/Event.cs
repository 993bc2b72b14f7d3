/*
 * Defines how the Event catalog is stored in and read from PostgreSQL. EventConfig describes the
 * model to the CRUD core, and EventEntity with EventEntityConfiguration maps a record to the
 * generic.events table, with Properties kept as jsonb. EventContext opens an Npgsql connection
 * that uses lower-case naming. EventRepository plugs these into BaseCRUDSimpleRepository by
 * creating a fresh context per call and translating between JObject models and entities in both
 * directions.
 */
#pragma warning disable CS1591
#pragma warning disable CS8618
#pragma warning disable CS0067
using Autofac;
using SAL.Infrastructure;
using System;
using System.Linq;
using System.Linq.Expressions;
using SAL.CRUD.Core;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations;
using SAL.API;
using SAL.API.Error;
using SAL.API.Schema;
using SAL.API.Schema.Enum;
using SAL.API.Schema.Enum.Error;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema.Generation;
using SAL.Infrastructure.Settings;
using SAL.CRUD.Core.Settings;
using SAL.CRUD.Core.Syntax.Common;
using SAL.CRUD.Core.Implementations.Validation;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using EFCore.NamingConventions;
using Microsoft.Extensions.Logging;

namespace CRUD.Event
{
    public static class EventConfig
    {
        /// <summary>
        /// Only Description and Properties are marked required, and Name is left optional. KeyType
        /// "long" matches EventEntity.Id, and the Handlers list names fourteen commands.
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig
        {
            Name = "Event",
            Table = "generic.events",
            ServiceType = "Events",
            KeyName = "Id",
            KeyType = "long",
            Type = "Simple",
            Properties = new[]
            {
                new PropertyConfig
                {
                    Name = "Name",
                    Type = "string"
                },
                new PropertyConfig
                {
                    Name = "Description",
                    Type = "string",
                    IsRequired = true
                },
                new PropertyConfig
                {
                    Name = "Properties",
                    Type = "JArray",
                    IsRequired = true
                }
            },
            Handlers = new[]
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
    //Класс записи в БД для Event
    public class EventEntity : IEntity<long>
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public JArray Properties { get; set; }
    }

    //Класс конфигурации записи  для Event
    public class EventEntityConfiguration : IEntityTypeConfiguration<EventEntity>
    {
        public void Configure(EntityTypeBuilder<EventEntity> builder)
        {
            builder.ToTable("generic.events");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");
            // Properties is written as indented JSON text into a jsonb column and parsed back with
            // JArray.Parse on read, so a stored value must be a JSON array to load.
            builder.Property(x => x.Properties).HasColumnType("jsonb").HasConversion(v => v.ToIndentedJson(), v => JArray.Parse(v));;
        }
    }

    //Класс контекста БД для Event
    public class EventContext : DbContext
    {
        public DbSet<EventEntity> EventCollection { get; set; }

        public EventContext(DbContextOptions<EventContext> options): base(options)
        {

        }

        /// <summary>
        /// Builds its own Npgsql options with the lower-case naming convention, so unmapped columns
        /// take the property names in lower case, such as "description". The repository uses this
        /// constructor.
        /// </summary>
        public EventContext(string connection): base(new DbContextOptionsBuilder<EventContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {

        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new EventEntityConfiguration());
        }
    }

    //Класс репозитория для Event
    public class EventRepository : BaseCRUDSimpleRepository<EventEntity, long>
    {
        private readonly string _connection;

        /// <summary>
        /// The connection string is kept, and CreateContext builds a new EventContext from it on
        /// each call.
        /// </summary>
        public EventRepository(string connection): base(EventConfig.Value)
        {
            _connection = connection;
        }

        public override DbContext CreateContext()
        {
            return new EventContext(_connection);
        }

        /// <summary>
        /// Id is not copied from the model, so a new entity keeps Id 0 here. Keys missing from the
        /// model leave the matching field null.
        /// </summary>
        protected override EventEntity CreateEntity(JObject model)
        {
            EventEntity entity = new EventEntity();

            entity.Name = model.Value<string>("Name");
            entity.Description = model.Value<string>("Description");
            entity.Properties = model.Value<JArray>("Properties");

            return entity;
        }

        /// <summary>
        /// Only keys present in the model are applied, so a partial update keeps the other fields,
        /// while a key sent with an explicit null clears that field.
        /// </summary>
        protected override EventEntity UpdateEntity(JObject model, EventEntity entity)
        {
            if (model.ContainsKey("Name"))
            {
                entity.Name = model.Value<string>("Name");
            }
            if (model.ContainsKey("Description"))
            {
                entity.Description = model.Value<string>("Description");
            }
            if (model.ContainsKey("Properties"))
            {
                entity.Properties = model.Value<JArray>("Properties");
            }

            return entity;
        }

        /// <summary>
        /// For each stored entity, the first model whose Id equals entity.Id is applied, so with
        /// duplicate Ids the later models are ignored. Entities are changed in place and the same
        /// array is returned.
        /// </summary>
        protected override EventEntity[] UpdateEntities(JObject[] models, EventEntity[] entities)
        {
            foreach (var entity in entities)
            {
                var model = models.FirstOrDefault(x => x.Value<long>("Id") == entity.Id);

                this.UpdateEntity(model, entity);
            }

            return entities;

        }

        /// <summary>
        /// A null returnProperties returns all four fields; otherwise only the listed names,
        /// compared case-sensitively, are included. For example, ["Id", "Name"] gives an object
        /// with just Id and Name, and an empty array gives an empty object.
        /// </summary>
        protected override JObject ToModel(EventEntity entity, string[] returnProperties)
        {
            JObject model = new JObject();

            if (returnProperties == null || returnProperties.Contains("Id")) model["Id"] = entity.Id;
            if (returnProperties == null || returnProperties.Contains("Name")) model["Name"] = entity.Name;
            if (returnProperties == null || returnProperties.Contains("Description")) model["Description"] = entity.Description;
            if (returnProperties == null || returnProperties.Contains("Properties")) model["Properties"] = entity.Properties;

            return model;
        }
    }
}
