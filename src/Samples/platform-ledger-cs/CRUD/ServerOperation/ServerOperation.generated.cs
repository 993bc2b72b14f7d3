/*
 * Defines the ServerOperation CRUD model three ways: as metadata, as an entity class, and as
 * Entity Framework and Dapper-style data access against PostgreSQL. ServerOperationConfig holds
 * the model description that ServerOperationRepository passes to its base class. The repository
 * turns incoming JObject models into ServerOperationEntity instances and turns entities back into
 * JObjects for results. When the repository needs Entity Framework, it builds a
 * ServerOperationContext from its stored connection string. That context applies
 * ServerOperationEntityConfiguration, which maps the key column and routes the three timestamp
 * properties through DateTimeHelper.ToUtc in both directions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Npgsql;
using SAL.API;
using SAL.API.Schema;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations;
using SAL.CRUD.Core.Settings;
using System.Data.SqlTypes;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace CRUD.ServerOperation
{
    /// <summary>
    /// Model description built once in the static constructor and shared through Value, so every
    /// repository instance reads the same object rather than a copy built per instance.
    /// </summary>
    public static class ServerOperationConfig
    {
        public static readonly ModelConfig Value;
        static ServerOperationConfig()
        {
            // Key "Id" of type long is kept apart from Properties, which lists the ten other
            // columns. "DapperSimple" matches the repository's base class. Status declares three
            // allowed values: running, succeeded and failed. Handlers names the fourteen
            // operations this model offers, from Add to Config.
            Value = new ModelConfig
            {
                Name = "ServerOperation",
                Table = "hub.server_operations",
                ServiceType= "ServerOperations",
                KeyName = "Id",
                KeyType = "long",
                Type = "DapperSimple",
                Properties = new PropertyConfig[]{
                    new PropertyConfig { Name = "ServerId", Type = "long", IsRequired = true},
                    new PropertyConfig { Name = "ContourId", Type = "long?"},
                    new PropertyConfig { Name = "Type", Type = "string", IsRequired = true},
                    new PropertyConfig { Name = "Status", Type = "string", IsRequired = true, Enums = new object[] { "running", "succeeded", "failed" }},
                    new PropertyConfig { Name = "Summary", Type = "string"},
                    new PropertyConfig { Name = "LogFile", Type = "string"},
                    new PropertyConfig { Name = "ProcessId", Type = "long?"},
                    new PropertyConfig { Name = "FinishedAt", Type = "DateTime?"},
                    new PropertyConfig { Name = "CreatedAt", Type = "DateTime?"},
                    new PropertyConfig { Name = "UpdatedAt", Type = "DateTime?"}
                },
                Handlers= new string[] { "Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config" }
            };
        }
    }

    /// <summary>
    /// Row shape of hub.server_operations: a long key plus one property per entry in
    /// ServerOperationConfig.Properties. Names and types must stay in step with that list and with
    /// CreateEntity, UpdateEntity and ToModel.
    /// </summary>
    public class ServerOperationEntity : IEntity<long>
    {
        /// <summary>
        /// Primary key; the configuration maps it explicitly to the column "id".
        /// </summary>
        public long Id
        {
            get;
            set;
        }
        public long ServerId
        {
            get;
            set;
        }
        public long? ContourId
        {
            get;
            set;
        }
        public string Type
        {
            get;
            set;
        }
        public string Status
        {
            get;
            set;
        }
        public string Summary
        {
            get;
            set;
        }
        public string LogFile
        {
            get;
            set;
        }
        public long? ProcessId
        {
            get;
            set;
        }
        public DateTime? FinishedAt
        {
            get;
            set;
        }
        public DateTime? CreatedAt
        {
            get;
            set;
        }
        public DateTime? UpdatedAt
        {
            get;
            set;
        }

        public ServerOperationEntity()
        {

        }
    }


    /// <summary>
    /// Entity Framework mapping for ServerOperationEntity, applied by
    /// ServerOperationContext.OnModelCreating.
    /// </summary>
    public class ServerOperationEntityConfiguration : IEntityTypeConfiguration<ServerOperationEntity>
    {
        public void Configure(EntityTypeBuilder<ServerOperationEntity> builder)
        {
            // The table name is passed as one string, the same text as ModelConfig.Table.
            builder.ToTable("hub.server_operations");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.Id).HasColumnName("id");

            // Each timestamp goes through DateTimeHelper.ToUtc both when written and when read
            // back. FinishedAt, CreatedAt and UpdatedAt are the three properties treated this way.
            builder.Property(x => x.FinishedAt).HasConversion(
                time => SAL.API.DateTimeHelper.ToUtc(time),
                time => SAL.API.DateTimeHelper.ToUtc(time)
                );
            builder.Property(x => x.CreatedAt).HasConversion(
                time => SAL.API.DateTimeHelper.ToUtc(time),
                time => SAL.API.DateTimeHelper.ToUtc(time)
                );
            builder.Property(x => x.UpdatedAt).HasConversion(
                time => SAL.API.DateTimeHelper.ToUtc(time),
                time => SAL.API.DateTimeHelper.ToUtc(time)
                );
        }
    }


    /// <summary>
    /// Entity Framework context exposing server operations as one DbSet.
    /// </summary>
    public class ServerOperationContext : DbContext
    {
        public DbSet<ServerOperationEntity> ServerOperationCollection { get; set; }

        public ServerOperationContext(DbContextOptions<ServerOperationContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// Builds its own Npgsql options from a bare connection string. It adds the lower-case
        /// naming convention, so property names without an explicit column name map to lower-case
        /// column names.
        /// </summary>
        public ServerOperationContext(string connection)
            : base(new DbContextOptionsBuilder<ServerOperationContext>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options)
        {

        }

        /// <summary>
        /// Without this call the key, column name and UTC conversions above would not take effect.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new ServerOperationEntityConfiguration());
        }
    }
    /// <summary>
    /// Repository keyed by long. It gets its model description from ServerOperationConfig.Value and
    /// supplies the base class with connections, contexts and the JObject-to-entity mapping.
    /// </summary>
    public class ServerOperationRepository : BaseCRUDDapperSimpleRepository<ServerOperationEntity, long>
    {
        /// <summary>
        /// Connection string shared by CreateConnection and CreateContext.
        /// </summary>
        private readonly string _connection;
        public ServerOperationRepository(string connection) : base(ServerOperationConfig.Value)
        {
            _connection = connection;
        }

        /// <summary>
        /// Returns a new, unopened NpgsqlConnection on every call; nothing here caches or disposes
        /// it.
        /// </summary>
        public override NpgsqlConnection CreateConnection()
        {
            return new NpgsqlConnection(_connection);
        }

        /// <summary>
        /// Returns a new ServerOperationContext per call, built on the same connection string.
        /// </summary>
        public override DbContext CreateContext()
        {
            return new ServerOperationContext(_connection);
        }


        /// <summary>
        /// Builds a new entity from a model and never reads "Id", so the key stays 0 until the
        /// store assigns it. A key missing from the model leaves that property at its type's
        /// default.
        /// </summary>
        protected override ServerOperationEntity CreateEntity(JObject model)
        {
            ServerOperationEntity entity = new ServerOperationEntity();
            entity.ServerId = model.Value<long>("ServerId");
            entity.ContourId = model.Value<long?>("ContourId");
            entity.Type = model.Value<string>("Type");
            entity.Status = model.Value<string>("Status");
            entity.Summary = model.Value<string>("Summary");
            entity.LogFile = model.Value<string>("LogFile");
            entity.ProcessId = model.Value<long?>("ProcessId");
            entity.FinishedAt = model.Value<DateTime?>("FinishedAt");
            entity.CreatedAt = model.Value<DateTime?>("CreatedAt");
            entity.UpdatedAt = model.Value<DateTime?>("UpdatedAt");
            return entity;
        }
        /// <summary>
        /// Partial update: only keys present in the model are applied. A key present with JSON null
        /// clears a nullable field. For example, {"Status":"failed"} changes Status and leaves the
        /// other ten fields as loaded.
        /// </summary>
        protected override ServerOperationEntity UpdateEntity(JObject model, ServerOperationEntity entity)
        {
            if(model.ContainsKey("ServerId"))
            {
                entity.ServerId = model.Value<long>("ServerId");
            }
            if(model.ContainsKey("ContourId"))
            {
                entity.ContourId = model.Value<long?>("ContourId");
            }
            if(model.ContainsKey("Type"))
            {
                entity.Type = model.Value<string>("Type");
            }
            if(model.ContainsKey("Status"))
            {
                entity.Status = model.Value<string>("Status");
            }
            if(model.ContainsKey("Summary"))
            {
                entity.Summary = model.Value<string>("Summary");
            }
            if(model.ContainsKey("LogFile"))
            {
                entity.LogFile = model.Value<string>("LogFile");
            }
            if(model.ContainsKey("ProcessId"))
            {
                entity.ProcessId = model.Value<long?>("ProcessId");
            }
            if(model.ContainsKey("FinishedAt"))
            {
                entity.FinishedAt = model.Value<DateTime?>("FinishedAt");
            }
            if(model.ContainsKey("CreatedAt"))
            {
                entity.CreatedAt = model.Value<DateTime?>("CreatedAt");
            }
            if(model.ContainsKey("UpdatedAt"))
            {
                entity.UpdatedAt = model.Value<DateTime?>("UpdatedAt");
            }
            return entity;
        }
        /// <summary>
        /// Applies a batch of models to the loaded entities and returns the same array instance.
        /// </summary>
        protected override ServerOperationEntity[] UpdateEntities(JObject[] models, ServerOperationEntity[] entities)
        {
            foreach (var entity in entities)
            {
                // Each entity is paired by Id with its model, so the models may arrive in any
                // order relative to the entities.
                var model = models.FirstOrDefault(x => x.Value<long>("Id") == entity.Id);
                UpdateEntity(model, entity);
            }
            return entities;
        }

        /// <summary>
        /// Builds the result object. A null returnProperties means every property is returned.
        /// </summary>
        protected override JObject ToModel(ServerOperationEntity entity, string[] returnProperties)
        {
            JObject model = new JObject();
            // The names are matched case-sensitively by exact string. For example, ["Id","Status"]
            // yields {"Id":…,"Status":…}, while ["id"] yields an empty object.
            if (returnProperties?.Contains("Id") ?? true) model["Id"] = entity.Id;
            if (returnProperties?.Contains("ServerId") ?? true) model["ServerId"] = entity.ServerId;
            if (returnProperties?.Contains("ContourId") ?? true) model["ContourId"] = entity.ContourId;
            if (returnProperties?.Contains("Type") ?? true) model["Type"] = entity.Type;
            if (returnProperties?.Contains("Status") ?? true) model["Status"] = entity.Status;
            if (returnProperties?.Contains("Summary") ?? true) model["Summary"] = entity.Summary;
            if (returnProperties?.Contains("LogFile") ?? true) model["LogFile"] = entity.LogFile;
            if (returnProperties?.Contains("ProcessId") ?? true) model["ProcessId"] = entity.ProcessId;
            if (returnProperties?.Contains("FinishedAt") ?? true) model["FinishedAt"] = entity.FinishedAt;
            if (returnProperties?.Contains("CreatedAt") ?? true) model["CreatedAt"] = entity.CreatedAt;
            if (returnProperties?.Contains("UpdatedAt") ?? true) model["UpdatedAt"] = entity.UpdatedAt;
            return model;
        }
    }
}
