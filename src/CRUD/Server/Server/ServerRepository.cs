/*
 * Converts between JSON models and ServerEntity rows for a Dapper-based base repository that is
 * configured with ServerConfig.Value. Each CreateConnection or CreateContext call builds a new
 * Npgsql connection or ServerContext from the one stored connection string. Creating, updating and
 * output all handle the five data properties by their JSON names. Id is used only for matching and
 * for output.
 */
namespace CRUD.Server
{   
    using System;
    using System.Linq;
    using Npgsql;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using SAL.CRUD.Core.Implementations;
    using Microsoft.EntityFrameworkCore;
    using SAL.CRUD.Core.Settings;
    
    public class ServerRepository : BaseCRUDDapperSimpleRepository<ServerEntity, long>
    {
        private readonly string _connection;
        
        public ServerRepository(string connection) : base(ServerConfig.Value)
        {
            _connection = connection;
        }

        public override NpgsqlConnection CreateConnection()
        {
            return new NpgsqlConnection(_connection);
        }
        
        public override DbContext CreateContext()
        {
            return new ServerContext(_connection);
        }
        
        /// <summary>
        /// Id is not read from the model, so the new entity keeps Id 0. Missing fields become null.
        /// </summary>
        protected override ServerEntity CreateEntity(JObject model)
        {
            return new ServerEntity 
            { 
                Name = model.Value<string>("Name"),
                Address = model.Value<string>("Address"),
                Description = model.Value<string>("Description"),
                CreatedAt = model.Value<DateTime?>("CreatedAt"),
                UpdatedAt = model.Value<DateTime?>("UpdatedAt")
            };
        }

        /// <summary>
        /// Only keys present in the model change the entity, so a partial model leaves the other
        /// fields as they are. A key that is present with a null value sets its field to null.
        /// </summary>
        protected override ServerEntity UpdateEntity(JObject model, ServerEntity entity)
        {
            if (model.ContainsKey("Name")) { entity.Name = model.Value<string>("Name"); }
            if (model.ContainsKey("Address")) { entity.Address = model.Value<string>("Address"); }
            if (model.ContainsKey("Description")) { entity.Description = model.Value<string>("Description"); }
            if (model.ContainsKey("CreatedAt")) { entity.CreatedAt = model.Value<DateTime?>("CreatedAt"); }
            if (model.ContainsKey("UpdatedAt")) { entity.UpdatedAt = model.Value<DateTime?>("UpdatedAt"); }

            
            return entity;
        }

        protected override ServerEntity[] UpdateEntities(JObject[] models, ServerEntity[] entities)
        {
            foreach (var entity in entities)
            {
                // Pairs each entity with the first model whose Id equals that entity's Id.
                var model = models.FirstOrDefault(x => x.Value<long>("Id") == entity.Id);
                UpdateEntity(model, entity);
            }

            return entities;
        }

        protected override JObject ToModel(ServerEntity entity, string[] returnProperties)
        {            
            var model = new JObject();
            // A null list copies all six fields. Otherwise only the listed names are copied,
            // matched case-sensitively: for example, ["Id","Name"] yields an object with just
            // those two keys.
            if (returnProperties == null || returnProperties.Contains("Id")) { model["Id"] = entity.Id; }
            if (returnProperties == null || returnProperties.Contains("Name")) { model["Name"] = entity.Name; }
            if (returnProperties == null || returnProperties.Contains("Address")) { model["Address"] = entity.Address; }
            if (returnProperties == null || returnProperties.Contains("Description")) { model["Description"] = entity.Description; }
            if (returnProperties == null || returnProperties.Contains("CreatedAt")) { model["CreatedAt"] = entity.CreatedAt; }
            if (returnProperties == null || returnProperties.Contains("UpdatedAt")) { model["UpdatedAt"] = entity.UpdatedAt; }
            return model;
        }
    }
}
