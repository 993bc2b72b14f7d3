/*
 * Maps between CRUDModelEntity rows and JObject models for an Entity Framework-based repository
 * whose base class is given CRUDModelConfig.Value. CreateContext opens a CRUDModelContext on the
 * stored connection string. CreateEntity builds a new row from a model, and UpdateEntity and
 * UpdateEntities copy only the keys a model contains onto existing rows. ToModel turns a row back
 * into JSON and keeps only the requested properties.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SAL.API;
using SAL.CRUD.Core.Implementations;
using SAL.CRUD.Core.Implementations.Conditions;
using SAL.CRUD.Core.Implementations.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.CRUD.Core;

namespace CRUD.CRUDModel
{
    public class CRUDModelRepository : BaseCRUDSimpleRepository<CRUDModelEntity, Int64>
    {
        /// <summary>
        /// This is the connection string handed to every context that CreateContext creates.
        /// </summary>
        private readonly string _connection;

        public CRUDModelRepository(string connection) : base(CRUDModelConfig.Value)
        {
            _connection = connection;
        }

        /// <summary>
        /// Each call builds a new context over the same connection string.
        /// </summary>
        public override DbContext CreateContext()
        {
            return new CRUDModelContext(_connection);
        }

        /// <summary>
        /// "Id" is not read, so a new row never takes its key from the incoming model. Missing
        /// strings and arrays become null, and missing booleans become false.
        /// </summary>
        protected override CRUDModelEntity CreateEntity(JObject model)
        {
            return new CRUDModelEntity
            {
                Layer = model.Value<string>("Layer"),
                Name = model.Value<string>("Name"),
                Table = model.Value<string>("Table"),
                ConfigTable = model.Value<string>("ConfigTable"),
                Database = model.Value<string>("Database"),
                ExternalTable = model.Value<bool>("ExternalTable"),
                ServiceType = model.Value<string>("ServiceType"),
                Type = model.Value<string>("Type"),
                KeyName = model.Value<string>("KeyName"),
                KeyType = model.Value<string>("KeyType"),
                Identity = model.Value<bool>("Identity"),
                Properties = model.Value<JArray>("Properties"),
                Handlers = model.Value<JArray>("Handlers")
            };
        }

        /// <summary>
        /// This is a partial update: a field changes only when its key is present. For example,
        /// {"Id": 5, "Name": "X"} changes Name and leaves the rest alone. A key that is present
        /// with a null value still overwrites the field, which sets strings to null and booleans to
        /// false.
        /// </summary>
        protected override CRUDModelEntity UpdateEntity(JObject model, CRUDModelEntity entity)
        {
            if (model.ContainsKey("Layer"))
            {
                entity.Layer = model.Value<string>("Layer");
            }
            if (model.ContainsKey("Name"))
            {
                entity.Name = model.Value<string>("Name");
            }
            if (model.ContainsKey("Table"))
            {
                entity.Table = model.Value<string>("Table");
            }
            if (model.ContainsKey("ConfigTable"))
            {
                entity.ConfigTable = model.Value<string>("ConfigTable");
            }
            if (model.ContainsKey("Database"))
            {
                entity.Database = model.Value<string>("Database");
            }
            if (model.ContainsKey("ExternalTable"))
            {
                entity.ExternalTable = model.Value<bool>("ExternalTable");
            }
            if (model.ContainsKey("ServiceType"))
            {
                entity.ServiceType = model.Value<string>("ServiceType");
            }
            if (model.ContainsKey("Type"))
            {
                entity.Type = model.Value<string>("Type");
            }
            if (model.ContainsKey("KeyName"))
            {
                entity.KeyName = model.Value<string>("KeyName");
            }
            if (model.ContainsKey("KeyType"))
            {
                entity.KeyType = model.Value<string>("KeyType");
            }
            if (model.ContainsKey("Identity"))
            {
                entity.Identity = model.Value<bool>("Identity");
            }
            if (model.ContainsKey("Properties"))
            {
                entity.Properties = model.Value<JArray>("Properties");
            }
            if (model.ContainsKey("Handlers"))
            {
                entity.Handlers = model.Value<JArray>("Handlers");
            }
            
            return entity;
        }

        /// <summary>
        /// Rows are changed in place, and the same array is returned.
        /// </summary>
        protected override CRUDModelEntity[] UpdateEntities(JObject[] models, CRUDModelEntity[] entities)
        {
            foreach (var entity in entities)
            {
                // Rows and models are paired by "Id" rather than by position, so the two arrays
                // may be in different orders. If two models share an Id, the first one is applied.
                var model = models.FirstOrDefault(x => x.Value<long>("Id") == entity.Id);
                UpdateEntity(model, entity);                
            }

            return entities;
        }

        /// <summary>
        /// With returnProperties null, all fourteen fields are written, including Id. With
        /// ["Id","Name"], the result is just {"Id": ..., "Name": ...}. Names must match exactly and
        /// with the same case.
        /// </summary>
        protected override JObject ToModel(CRUDModelEntity entity, string[] returnProperties)
        {
            var model = new JObject();
            // The != null test is redundant after the || and does not change the result. The same
            // two-part check guards every field below.
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("Id")))
            {
                model["Id"] = entity.Id;
            }
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("Layer")))
            {
                model["Layer"] = entity.Layer;
            }
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("Name")))
            {
                model["Name"] = entity.Name;
            }
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("Table")))
            {
                model["Table"] = entity.Table;
            }
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("ConfigTable")))
            {
                model["ConfigTable"] = entity.ConfigTable;
            }
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("Database")))
            {
                model["Database"] = entity.Database;
            }
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("ExternalTable")))
            {
                model["ExternalTable"] = entity.ExternalTable;
            }
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("ServiceType")))
            {
                model["ServiceType"] = entity.ServiceType;
            }
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("Type")))
            {
                model["Type"] = entity.Type;
            }
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("KeyName")))
            {
                model["KeyName"] = entity.KeyName;
            }
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("KeyType")))
            {
                model["KeyType"] = entity.KeyType;
            }
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("Identity")))
            {
                model["Identity"] = entity.Identity;
            }
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("Properties")))
            {
                model["Properties"] = entity.Properties;
            }
            if (returnProperties == null || (returnProperties != null && returnProperties.Contains("Handlers")))
            {
                model["Handlers"] = entity.Handlers;
            }
            
            return model;
        }

    }
}
