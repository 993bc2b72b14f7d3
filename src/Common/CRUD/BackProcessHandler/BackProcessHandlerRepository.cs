/*
 * Provides create, update and read mapping for back-process handler rows over the generic CRUD
 * base, translating between loose JObject models and entities. The base class uses CreateContext
 * for database access and the protected hooks to build entities, patch them and project them back
 * to JSON. Updates are partial patches, where only keys present in the model are written, while
 * reads can be narrowed to a chosen set of property names.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using SAL.API;
using SAL.CRUD.Core.Abstract;
using SAL.CRUD.Core.Implementations;
using System;
using System.Linq;

namespace CRUD.BackProcessHandler
{
    public class BackProcessHandlerRepository : BaseCRUDSimpleRepository<BackProcessHandlerEntity, long>
    {
        /// <summary>
        /// Connection string kept for CreateContext; each call builds a new context from it.
        /// </summary>
        private readonly string _connection;

        public BackProcessHandlerRepository(string connection) : base(BackProcessHandlerConfig.Value)
        {
            _connection = connection;
        }

        public override DbContext CreateContext()
        {
            return new BackProcessHandlerContext(_connection);
        }

        /// <summary>
        /// Builds a new entity from every known key; Id is not read from the model, and a missing
        /// key leaves its field at the type's default, so an absent SaveCompleted or SaveManual
        /// comes out false.
        /// </summary>
        protected override BackProcessHandlerEntity CreateEntity(JObject model)
        {
            return new BackProcessHandlerEntity
            {
                Layer  =  model.Value<string>("Layer"),
                ServiceType  =  model.Value<string>("ServiceType"),
                CommandName  =  model.Value<string>("CommandName"),
                ProcessName  =  model.Value<string>("ProcessName"),
                Priority  =  model.Value<int?>("Priority"),
                HandlerType  =  model.Value<string>("HandlerType"),
                NextProcess  =  model.Value<long?>("NextProcess"),
                SaveCompleted  =  model.Value<bool>("SaveCompleted"),
                SaveManual  =  model.Value<bool>("SaveManual"),
                CommandDto  =  model.Value<JArray>("CommandDto"),
                ResultDto  =  model.Value<JArray>("ResultDto"),
                
            };
        }

        /// <summary>
        /// Patches only the keys present in the model, so omitted fields keep their stored values;
        /// a key present with a null value still overwrites the field, for example {"NextProcess":
        /// null} sets NextProcess to null.
        /// </summary>
        protected override BackProcessHandlerEntity UpdateEntity(JObject model, BackProcessHandlerEntity entity)
        {
            if (model.ContainsKey("Layer"))
            {
                entity.Layer  =  model.Value<string>("Layer");
            }

            if (model.ContainsKey("ServiceType"))
            {
                entity.ServiceType  =  model.Value<string>("ServiceType");
            }

            if (model.ContainsKey("CommandName"))
            {
                entity.CommandName  =  model.Value<string>("CommandName");
            }

            if (model.ContainsKey("ProcessName"))
            {
                entity.ProcessName  =  model.Value<string>("ProcessName");
            }

            if (model.ContainsKey("Priority"))
            {
                entity.Priority  =  model.Value<int?>("Priority");
            }

            if (model.ContainsKey("HandlerType"))
            {
                entity.HandlerType  =  model.Value<string>("HandlerType");
            }

            if (model.ContainsKey("NextProcess"))
            {
                entity.NextProcess  =  model.Value<long?>("NextProcess");
            }

            if (model.ContainsKey("SaveCompleted"))
            {
                entity.SaveCompleted  =  model.Value<bool>("SaveCompleted");
            }

            if (model.ContainsKey("SaveManual"))
            {
                entity.SaveManual  =  model.Value<bool>("SaveManual");
            }

            // The replaced array is saved through the jsonb converter, which reloads it with
            // JArray.Parse.
            if (model.ContainsKey("CommandDto"))
            {
                entity.CommandDto  =  model.Value<JArray>("CommandDto");
            }

            if (model.ContainsKey("ResultDto"))
            {
                entity.ResultDto  =  model.Value<JArray>("ResultDto");
            }

            return entity;
        }

        /// <summary>
        /// Pairs each entity with the first model whose Id equals the entity's Id and patches it in
        /// place; models with no matching entity are ignored, and the same array is returned.
        /// </summary>
        protected override BackProcessHandlerEntity[] UpdateEntities(JObject[] models, BackProcessHandlerEntity[] entities)
        {
            foreach (var entity in entities)
            {
                var model = models.FirstOrDefault(x => x.Value<long>("Id") == entity.Id);
                UpdateEntity(model, entity);
            }

            return entities;
        }

        /// <summary>
        /// Projects an entity to JSON, including every property when returnProperties is null and
        /// otherwise only the names listed; matching is exact and case-sensitive, so ["Id","layer"]
        /// yields only Id, and an empty array yields an empty object.
        /// </summary>
        protected override JObject ToModel(BackProcessHandlerEntity entity, string[] returnProperties)
        {
            var model = new JObject();

            if (returnProperties == null || returnProperties.Contains("Id"))
            {
                model["Id"] = entity.Id;
            }
            if (returnProperties == null || returnProperties.Contains("Layer"))
            {
                model["Layer"] = entity.Layer;
            }
            if (returnProperties == null || returnProperties.Contains("ServiceType"))
            {
                model["ServiceType"] = entity.ServiceType;
            }
            if (returnProperties == null || returnProperties.Contains("CommandName"))
            {
                model["CommandName"] = entity.CommandName;
            }
            if (returnProperties == null || returnProperties.Contains("ProcessName"))
            {
                model["ProcessName"] = entity.ProcessName;
            }
            if (returnProperties == null || returnProperties.Contains("Priority"))
            {
                model["Priority"] = entity.Priority;
            }
            if (returnProperties == null || returnProperties.Contains("HandlerType"))
            {
                model["HandlerType"] = entity.HandlerType;
            }
            if (returnProperties == null || returnProperties.Contains("NextProcess"))
            {
                model["NextProcess"] = entity.NextProcess;
            }
            if (returnProperties == null || returnProperties.Contains("SaveCompleted"))
            {
                model["SaveCompleted"] = entity.SaveCompleted;
            }
            if (returnProperties == null || returnProperties.Contains("SaveManual"))
            {
                model["SaveManual"] = entity.SaveManual;
            }
            if (returnProperties == null || returnProperties.Contains("CommandDto"))
            {
                model["CommandDto"] = entity.CommandDto;
            }
            if (returnProperties == null || returnProperties.Contains("ResultDto"))
            {
                model["ResultDto"] = entity.ResultDto;
            }

            return model;
        }
    }
}
