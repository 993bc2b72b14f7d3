using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using SAL.API;
using SAL;
using SAL.API.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json.Linq;
using Npgsql;
using Microsoft.EntityFrameworkCore;
using SAL.CRUD.Core;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations;
using SAL.CRUD.Core.Settings;
using SAL.CRUD.Core.Syntax;
using SAL.CRUD.Core.Syntax.QueryFilter;
using SAL.CRUD.Core.Syntax.QueryFilter.Parsing;
using CRUD.Contour;

namespace CRUD.Contour
{
    /// <summary>
    /// Репозиторий модели Contour.
    /// </summary>
    public class ContourRepository : BaseCRUDDapperSimpleRepository<ContourEntity, long>
    {
        private readonly string _connection;

        /// <summary>
        /// Инициализирует новый экземпляр репозитория.
        /// </summary>
        /// <param name="connection">Строка подключения к СУБД</param>
        public ContourRepository(string connection)
            : base(ContourConfig.Value)
        {
            _connection = connection;
        }

        /// <summary>
        /// Создаёт и возвращает соединение с Postgresql.
        /// </summary>
        /// <returns>Соединение с БД</returns>
        public override NpgsqlConnection CreateConnection()
        {
            return new NpgsqlConnection(_connection);
        }

        /// <summary>
        /// Создаёт контекст EF Core.
        /// </summary>
        /// <returns>Контекст</returns>
        public override DbContext CreateContext()
        {
            return new ContourContext(_connection);
        }

        /// <summary>
        /// Создание сущности из модели
        /// </summary>
        /// <param name="model">Модель</param>
        /// <returns>Сущность</returns>
        protected override ContourEntity CreateEntity(JObject model)
        {
            return new ContourEntity
            {
                ProjectId = model.Value<long>("ProjectId"),
                ServerId = model.Value<long>("ServerId"),
                Name = model.Value<string>("Name"),
                Domain = model.Value<string>("Domain"),
                Mode = model.Value<string>("Mode"),
                Branch = model.Value<string>("Branch"),
                AppVersion = model.Value<string>("AppVersion"),
                Status = model.Value<string>("Status"),
                CreatedAt = model.Value<DateTime?>("CreatedAt"),
                UpdatedAt = model.Value<DateTime?>("UpdatedAt"),
            };
        }

        /// <summary>
        /// Обновить сущность из модели
        /// </summary>
        /// <param name="model">Модель</param>
        /// <param name="entity">Сущность</param>
        /// <returns>Сущность</returns>
        protected override ContourEntity UpdateEntity(JObject model, ContourEntity entity)
        {
            if (model.ContainsKey("ProjectId"))
            {
                entity.ProjectId = model.Value<long>("ProjectId");
            }
            if (model.ContainsKey("ServerId"))
            {
                entity.ServerId = model.Value<long>("ServerId");
            }
            if (model.ContainsKey("Name"))
            {
                entity.Name = model.Value<string>("Name");
            }
            if (model.ContainsKey("Domain"))
            {
                entity.Domain = model.Value<string>("Domain");
            }
            if (model.ContainsKey("Mode"))
            {
                entity.Mode = model.Value<string>("Mode");
            }
            if (model.ContainsKey("Branch"))
            {
                entity.Branch = model.Value<string>("Branch");
            }
            if (model.ContainsKey("AppVersion"))
            {
                entity.AppVersion = model.Value<string>("AppVersion");
            }
            if (model.ContainsKey("Status"))
            {
                entity.Status = model.Value<string>("Status");
            }
            if (model.ContainsKey("CreatedAt"))
            {
                entity.CreatedAt = model.Value<DateTime?>("CreatedAt");
            }
            if (model.ContainsKey("UpdatedAt"))
            {
                entity.UpdatedAt = model.Value<DateTime?>("UpdatedAt");
            }
            return entity;
        }

        /// <summary>
        /// Обновить сущности из модели
        /// </summary>
        /// <param name="models">Модели</param>
        /// <param name="entities">Сущности</param>
        /// <returns>Сущности</returns>
        protected override ContourEntity[] UpdateEntities(JObject[] models, ContourEntity[] entities)
        {
            foreach (var entity in entities)
            {
                var model = models.FirstOrDefault(x => x.Value<long>("Id") == entity.Id);
                UpdateEntity(model, entity);
            }
            return entities;
        }

        /// <summary>
        /// Преобразование сущности в модель
        /// </summary>
        /// <param name="entity">Сущность</param>
        /// <param name="returnProperties">Свойства, которые нужно вернуть в модели</param>
        /// <returns>Модель</returns>
        protected override JObject ToModel(ContourEntity entity, string[] returnProperties)
        {
            var model = new JObject();
            if (returnProperties == null || returnProperties.Contains("Id"))
            {
                model["Id"] = entity.Id;
            }
            if (returnProperties == null || returnProperties.Contains("ProjectId"))
            {
                model["ProjectId"] = entity.ProjectId;
            }
            if (returnProperties == null || returnProperties.Contains("ServerId"))
            {
                model["ServerId"] = entity.ServerId;
            }
            if (returnProperties == null || returnProperties.Contains("Name"))
            {
                model["Name"] = entity.Name;
            }
            if (returnProperties == null || returnProperties.Contains("Domain"))
            {
                model["Domain"] = entity.Domain;
            }
            if (returnProperties == null || returnProperties.Contains("Mode"))
            {
                model["Mode"] = entity.Mode;
            }
            if (returnProperties == null || returnProperties.Contains("Branch"))
            {
                model["Branch"] = entity.Branch;
            }
            if (returnProperties == null || returnProperties.Contains("AppVersion"))
            {
                model["AppVersion"] = entity.AppVersion;
            }
            if (returnProperties == null || returnProperties.Contains("Status"))
            {
                model["Status"] = entity.Status;
            }
            if (returnProperties == null || returnProperties.Contains("CreatedAt"))
            {
                model["CreatedAt"] = entity.CreatedAt;
            }
            if (returnProperties == null || returnProperties.Contains("UpdatedAt"))
            {
                model["UpdatedAt"] = entity.UpdatedAt;
            }
            return model;
        }
    }
}
