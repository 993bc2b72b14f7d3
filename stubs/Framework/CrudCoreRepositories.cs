// Stand-in for the platform's CRUD.Core.Implementations (missing framework): the two repository kinds a
// ModelConfig names ("DapperSimple": Npgsql connection and EF context; "Simple": EF context only), with the
// entity/model mapping hooks the generated repositories override, doing the real work through CrudStore.
using CRUD.Core.Definitions;
using CRUD.Core.Settings;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Npgsql;
using SAL.Abstractions;
using SAL.Schema.Filters;

namespace CRUD.Core.Implementations
{
    public static class ConnectionStrings
    {
        /// <summary>The connection string with PostgreSQL's error details turned on.</summary>
        public static string WithErrorDetail(this string connectionString) =>
            connectionString == null || connectionString.Contains("Include Error Detail", StringComparison.OrdinalIgnoreCase)
                ? connectionString
                : connectionString.TrimEnd(';') + ";Include Error Detail=true";
    }

    /// <summary>A repository as the host sees it when it loads the model: its config and its table.</summary>
    public interface ICrudTableOwner
    {
        ModelConfig Config { get; }
        EntityTable Table { get; }
    }

    /// <summary>What both repository kinds share: the mapping hooks and every CRUD action.</summary>
    public abstract class CrudRepositoryBase<TEntity, TKey> : ICrudTableOwner where TEntity : class, IEntity<TKey>
    {
        private CrudStore<TEntity, TKey> _store;

        protected CrudRepositoryBase(ModelConfig config)
        {
            Config = config;
        }

        public ModelConfig Config { get; }

        public abstract DbContext CreateContext();

        protected virtual NpgsqlConnection Connect()
        {
            using var context = CreateContext();
            return new NpgsqlConnection(context.Database.GetConnectionString());
        }

        public CrudStore<TEntity, TKey> Store => _store ??= new CrudStore<TEntity, TKey>(EntityTable.Of(typeof(TEntity), CreateContext), Connect, Config.KeyName);

        public EntityTable Table => Store.Table;

        private string ModelName => Config?.Name ?? typeof(TEntity).Name;

        private string PropertyName(EntityColumn column) => column == Store.Table.Key ? Config.KeyName ?? "Id" : column.Property.Name;

        protected virtual TEntity CreateEntity(JObject model) => UpdateEntity(model, Activator.CreateInstance<TEntity>(), true);

        protected virtual TEntity UpdateEntity(JObject model, TEntity entity) => UpdateEntity(model, entity, false);

        private TEntity UpdateEntity(JObject model, TEntity entity, bool withKey)
        {
            foreach (var column in Store.Table.Columns)
            {
                if (column == Store.Table.Key && !withKey) continue;
                var token = model.GetValue(PropertyName(column), StringComparison.OrdinalIgnoreCase);
                if (token != null) column.Property.SetValue(entity, column.FromJson(token));
            }
            return entity;
        }

        protected virtual TEntity[] UpdateEntities(JObject[] models, TEntity[] entities)
        {
            foreach (var entity in entities)
            {
                var model = models.FirstOrDefault(m => Equals(KeyOf(m), entity.Id));
                if (model != null) UpdateEntity(model, entity);
            }
            return entities;
        }

        protected virtual JObject ToModel(TEntity entity, string[]? returnProperties)
        {
            var model = new JObject();
            foreach (var column in Store.Table.Columns)
            {
                var name = PropertyName(column);
                if (returnProperties == null || returnProperties.Contains(name))
                {
                    var value = column.Property.GetValue(entity);
                    model[name] = value == null ? JValue.CreateNull() : value as JToken ?? JToken.FromObject(value);
                }
            }
            return model;
        }

        private TKey KeyOf(JObject model)
        {
            var token = model.GetValue(Config.KeyName ?? "Id", StringComparison.OrdinalIgnoreCase);
            return token == null || token.Type == JTokenType.Null ? default : token.ToObject<TKey>();
        }

        private JObject Out((TEntity Entity, long Version) row, bool withVersion, string[] returnProperties)
        {
            var model = ToModel(row.Entity, returnProperties);
            if (withVersion) model[CRUD.Core.Contract.CRUDReply.VersionKey] = row.Version;
            return model;
        }

        private SALCommandException NotFound(object id) =>
            new SALCommandException("EntityNotFound", $"Запись '{id}' модели '{ModelName}' не найдена");

        public Task<JObject> AddAsync(JObject model, string[] returnProperties) =>
            Store.Run(async (c, t) => Out(await Store.Insert(c, t, CreateEntity(model)), false, returnProperties));

        public Task<IEnumerable<JObject>> AddListAsync(JObject[] models, string[] returnProperties) =>
            Store.Run(async (c, t) =>
            {
                var added = new List<JObject>();
                foreach (var model in models) added.Add(Out(await Store.Insert(c, t, CreateEntity(model)), false, returnProperties));
                return (IEnumerable<JObject>)added;
            });

        public Task<JObject> GetAsync(TKey id, bool withVersion, string[] returnProperties) =>
            Store.Run(async (c, t) =>
            {
                var parameters = new List<NpgsqlParameter>();
                var rows = await Store.Read(c, t, Store.KeyIs(id, parameters), parameters);
                if (rows.Count == 0) throw NotFound(id);
                return Out(rows[0], withVersion, returnProperties);
            });

        public Task<IEnumerable<JObject>> GetAllAsync(int limit, bool withVersion, string[] returnProperties) =>
            Store.Run(async (c, t) => (IEnumerable<JObject>)(await Store.Read(c, t, null, [], Store.Order(null) + $" LIMIT {Math.Max(limit, 0)}"))
                .Select(r => Out(r, withVersion, returnProperties)).ToList());

        public Task<IEnumerable<JObject>> GetAllAsync(bool withVersion, string[] returnProperties) =>
            Store.Run(async (c, t) => (IEnumerable<JObject>)(await Store.Read(c, t, null, [], Store.Order(null)))
                .Select(r => Out(r, withVersion, returnProperties)).ToList());

        public Task<IEnumerable<JObject>> GetListAsync(TKey[] ids, bool withVersion, string[] returnProperties) =>
            Store.Run(async (c, t) =>
            {
                var parameters = new List<NpgsqlParameter>();
                var rows = await Store.Read(c, t, Store.KeyIn(ids ?? [], parameters), parameters, Store.Order(null));
                return (IEnumerable<JObject>)rows.Select(r => Out(r, withVersion, returnProperties)).ToList();
            });

        public Task<JObject> UpdateAsync(TKey id, JObject model, UpdateOptions options, string[] returnProperties) =>
            Store.Run(async (c, t) =>
            {
                options ??= new UpdateOptions();
                var parameters = new List<NpgsqlParameter>();
                var rows = await Store.Read(c, t, Store.KeyIs(id, parameters), parameters, " FOR UPDATE");
                if (rows.Count == 0) throw NotFound(id);
                var (entity, version) = rows[0];
                if (options.ExpectedVersion != null && options.ExpectedVersion != version)
                    throw new SALCommandException("VersionConflict", $"Запись '{id}' модели '{ModelName}' изменена: версия {version}, ожидалась {options.ExpectedVersion}");
                entity = UpdateEntity(model ?? new JObject(), entity);
                entity.Id = id;
                var written = await Store.Write(c, t, entity, options.Increment, version, options.Filter);
                if (written == null)
                    throw options.Filter != null
                        ? new SALCommandException("LimitReached", $"Запись '{id}' модели '{ModelName}' не отвечает условию обновления")
                        : new SALCommandException("VersionConflict", $"Запись '{id}' модели '{ModelName}' изменена другим запросом");
                return Out(written.Value, options.WithVersion, returnProperties);
            });

        public Task<IEnumerable<JObject>> UpdateListAsync(TKey[] ids, JObject[] models, long?[] expectedVersions, bool withVersion, string[] returnProperties) =>
            Store.Run(async (c, t) =>
            {
                var parameters = new List<NpgsqlParameter>();
                var rows = await Store.Read(c, t, Store.KeyIn(ids, parameters), parameters, " FOR UPDATE");
                var versions = new Dictionary<TKey, long>();
                for (var i = 0; i < ids.Length; i++)
                {
                    var row = rows.FirstOrDefault(r => Equals(r.Entity.Id, ids[i]));
                    if (row.Entity == null) throw NotFound(ids[i]);
                    versions[ids[i]] = row.Version;
                    var expected = expectedVersions != null && i < expectedVersions.Length ? expectedVersions[i] : null;
                    if (expected != null && expected != row.Version)
                        throw new SALCommandException("VersionConflict", $"Запись '{ids[i]}' модели '{ModelName}' изменена: версия {row.Version}, ожидалась {expected}");
                }
                var entities = UpdateEntities(models, rows.Select(r => r.Entity).ToArray());
                var updated = new List<JObject>();
                foreach (var id in ids)
                {
                    var entity = entities.First(e => Equals(e.Id, id));
                    var written = await Store.Write(c, t, entity, null, versions[id], null)
                        ?? throw new SALCommandException("VersionConflict", $"Запись '{id}' модели '{ModelName}' изменена другим запросом");
                    updated.Add(Out(written, withVersion, returnProperties));
                }
                return (IEnumerable<JObject>)updated;
            });

        public Task<BulkResult<JObject>> UpdateBulkAsync(JObject model, BulkOptions options, string[] returnProperties) =>
            Bulk(options, async (c, t, row) =>
            {
                var entity = UpdateEntity(model ?? new JObject(), row.Entity);
                var written = await Store.Write(c, t, entity, options.Increment, null, null);
                return Out(written.Value, options.WithVersion, returnProperties);
            });

        public Task<BulkResult<JObject>> DeleteBulkAsync(BulkOptions options) =>
            Bulk(options, async (c, t, row) =>
            {
                var parameters = new List<NpgsqlParameter>();
                await Store.Delete(c, t, Store.KeyIs(row.Entity.Id, parameters), parameters);
                return null;
            });

        private Task<BulkResult<JObject>> Bulk(BulkOptions options, Func<NpgsqlConnection, NpgsqlTransaction, (TEntity Entity, long Version), Task<JObject>> act) =>
            Store.Run(async (c, t) =>
            {
                var parameters = new List<NpgsqlParameter>();
                var limit = options.Limit > 0 ? options.Limit : CrudLimits.MaxAffectedRows;
                var rows = await Store.Read(c, t, Store.Where(options.Filter, parameters), parameters,
                    Store.Order(null) + $" LIMIT {limit + 1} FOR UPDATE{(options.SkipLocked ? " SKIP LOCKED" : "")}");
                var result = new BulkResult<JObject> { Truncated = rows.Count > limit, Ids = new JArray() };
                var models = new List<JObject>();
                foreach (var row in rows.Take(limit))
                {
                    result.Ids.Add(JToken.FromObject(row.Entity.Id));
                    if (!options.Test && await act(c, t, row) is JObject model) models.Add(model);
                }
                result.Affected = result.Ids.Count;
                result.Models = models.Count > 0 ? models : null;
                return result;
            });

        public Task DeleteAsync(TKey id) =>
            Store.Run(async (c, t) =>
            {
                var parameters = new List<NpgsqlParameter>();
                if (await Store.Delete(c, t, Store.KeyIs(id, parameters), parameters) == 0) throw NotFound(id);
                return 0;
            });

        public Task DeleteListAsync(TKey[] ids) =>
            Store.Run(async (c, t) =>
            {
                var parameters = new List<NpgsqlParameter>();
                return await Store.Delete(c, t, Store.KeyIn(ids ?? [], parameters), parameters);
            });

        public Task DeleteAllAsync() => Store.Run((c, t) => Store.Delete(c, t, null, []));

        public Task<QueryPage<JObject>> QueryFilterAsync(FilterNode filter, OrderBy orderBy, int limit, int offset, bool withVersion, string[] returnProperties) =>
            Store.Run(async (c, t) =>
            {
                var parameters = new List<NpgsqlParameter>();
                var where = Store.Where(filter, parameters);
                var total = await Store.Count(c, t, where, parameters.Select(p => p.Clone()));
                var rows = await Store.Read(c, t, where, parameters, Store.Order(orderBy) + $" LIMIT {Math.Max(limit, 0)} OFFSET {Math.Max(offset, 0)}");
                return new QueryPage<JObject>(rows.Select(r => Out(r, withVersion, returnProperties)).ToList(), total);
            });

        public Task<JObject?> QueryFilterFirstAsync(FilterNode filter, OrderBy orderBy, bool @default, bool withVersion, string[] returnProperties) =>
            Store.Run(async (c, t) =>
            {
                var parameters = new List<NpgsqlParameter>();
                var rows = await Store.Read(c, t, Store.Where(filter, parameters), parameters, Store.Order(orderBy) + " LIMIT 1");
                if (rows.Count == 0)
                    return @default ? null : throw new SALCommandException("EntityNotFound", $"Ни одна запись модели '{ModelName}' не отвечает фильтру");
                return Out(rows[0], withVersion, returnProperties);
            });

        public Task<JObject?> QueryFilterSingleAsync(FilterNode filter, bool @default, bool withVersion, string[] returnProperties) =>
            Store.Run(async (c, t) =>
            {
                var parameters = new List<NpgsqlParameter>();
                var rows = await Store.Read(c, t, Store.Where(filter, parameters), parameters, Store.Order(null) + " LIMIT 2");
                if (rows.Count > 1)
                    throw new SALCommandException("MultipleEntitiesFound", $"Фильтру отвечает больше одной записи модели '{ModelName}'");
                if (rows.Count == 0)
                    return @default ? null : throw new SALCommandException("EntityNotFound", $"Ни одна запись модели '{ModelName}' не отвечает фильтру");
                return Out(rows[0], withVersion, returnProperties);
            });

        /// <summary>A query that answers, of each row, its key and the properties named (an unknown name is refused).</summary>
        public Task<QueryPage<JObject>> QueryPropertiesAsync(FilterNode filter, OrderBy orderBy, int limit, int offset, string[] properties) =>
            QueryFilterAsync(filter, orderBy, limit, offset, false,
                new[] { PropertyName(Store.Table.Key) }.Concat((properties ?? []).Select(p => PropertyName(Store.ColumnOf(p)))).Distinct().ToArray());
    }

    /// <summary>The "DapperSimple" repository kind: its own Npgsql connection beside the EF context.</summary>
    public abstract class BaseCRUDDapperSimpleRepository<TEntity, TKey> : CrudRepositoryBase<TEntity, TKey>, ICRUDDapperSimpleRepository<JObject, TEntity, TKey>
        where TEntity : class, IEntity<TKey>
    {
        protected BaseCRUDDapperSimpleRepository(ModelConfig config) : base(config)
        {
        }

        public abstract NpgsqlConnection CreateConnection();

        protected override NpgsqlConnection Connect() => CreateConnection();
    }

    /// <summary>The "Simple" repository kind: the EF context's connection only.</summary>
    public abstract class BaseCRUDSimpleRepository<TEntity, TKey> : CrudRepositoryBase<TEntity, TKey>, ICRUDSimpleRepository<JObject, TEntity, TKey>
        where TEntity : class, IEntity<TKey>
    {
        protected BaseCRUDSimpleRepository(ModelConfig config) : base(config)
        {
        }

        Task<JObject?> ICRUDSimpleRepository<JObject, TEntity, TKey>.QueryFilterFirstAsync(FilterNode filter, OrderBy orderBy, bool defaultOnEmpty, bool withVersion, string[] returnProperties) =>
            QueryFilterFirstAsync(filter, orderBy, defaultOnEmpty, withVersion, returnProperties);

        Task<JObject?> ICRUDSimpleRepository<JObject, TEntity, TKey>.QueryFilterSingleAsync(FilterNode filter, bool defaultOnEmpty, bool withVersion, string[] returnProperties) =>
            QueryFilterSingleAsync(filter, defaultOnEmpty, withVersion, returnProperties);
    }
}
