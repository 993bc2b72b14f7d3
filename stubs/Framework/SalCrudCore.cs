// Stand-in for the platform's SAL.CRUD.Core (missing framework), the older generation of the CRUD framework: the
// model service and repository contracts (V1: no versions), the DapperSimple repository, the filter and order
// of its queries, the model configuration, command validation that publishes its error, and the JSON schema of a
// model. Its repositories store through the same engine as the current generation's (CrudStore), so both read and
// write the same tables alike; its configuration, entity and filter types extend the current ones.
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Npgsql;
using SAL.API;
using SAL.CRUD.Core.Definitions;
using SAL.CRUD.Core.Implementations.Conditions;
using SAL.CRUD.Core.Settings;

namespace SAL.CRUD.Core.Definitions
{
    /// <summary>Hands out the executor of a loaded CRUD model by the model's name.</summary>
    public interface ICRUDServiceManager
    {
        ICRUDCommandExecutor? GetService(string modelName);
    }

    public interface ICRUDCommandExecutor
    {
        Task<JObject> ExecuteAsync(string commandName, JObject command);
    }

    public interface IEntity<TKey> : global::CRUD.Core.Definitions.IEntity<TKey>
    {
    }

    public interface ICRUDDapperSimpleRepository<TModel, TEntity, TKey>
    {
        Task<TModel> AddAsync(TModel model, string[] returnProperties);
        Task<IEnumerable<TModel>> AddListAsync(TModel[] models, string[] returnProperties);
        Task<TModel> GetAsync(TKey id, string[] returnProperties);
        Task<IEnumerable<TModel>> GetAllAsync(int limit, string[] returnProperties);
        Task<IEnumerable<TModel>> GetAllAsync(string[] returnProperties);
        Task<IEnumerable<TModel>> GetListAsync(TKey[] ids, string[] returnProperties);
        Task<TModel> UpdateAsync(TKey id, TModel model, string[] returnProperties);
        Task<IEnumerable<TModel>> UpdateListAsync(TKey[] ids, TModel[] models, string[] returnProperties);
        Task DeleteAsync(TKey id);
        Task DeleteListAsync(TKey[] ids);
        Task DeleteAllAsync();
        Task<(IEnumerable<TModel> models, int totalCount)> QueryFilterAsync(ConditionGroup filter, OrderBy orderBy, int limit, int offset, string[] returnProperties);
        Task<TModel?> QueryFilterFirstAsync(ConditionGroup filter, OrderBy orderBy, bool @default, string[] returnProperties);
        Task<TModel?> QueryFilterSingleAsync(ConditionGroup filter, bool @default, string[] returnProperties);
        Task<IEnumerable<TModel>> QuerySqlAsync(string sql, string[] returnProperties);
    }
}

namespace SAL.CRUD.Core.Settings
{
    /// <summary>A CRUD model's configuration, as the older generation names it; the same shape.</summary>
    public class ModelConfig : global::CRUD.Core.Settings.ModelConfig
    {
    }
}

namespace SAL.CRUD.Core.Implementations.Conditions
{
    /// <summary>A query filter in the older generation's name: {"Operator","Conditions":[...]} or one condition.</summary>
    public class ConditionGroup : global::SAL.Schema.Filters.FilterNode
    {
    }

    public class OrderBy : global::SAL.Schema.Filters.OrderBy
    {
    }
}

namespace SAL.CRUD.Core.Implementations
{
    /// <summary>The "DapperSimple" repository kind of the older generation: its own Npgsql connection beside the EF context.</summary>
    public abstract class BaseCRUDDapperSimpleRepository<TEntity, TKey> : global::CRUD.Core.Implementations.CrudRepositoryBase<TEntity, TKey>,
        ICRUDDapperSimpleRepository<JObject, TEntity, TKey>
        where TEntity : class, IEntity<TKey>
    {
        protected BaseCRUDDapperSimpleRepository(ModelConfig config) : base(config)
        {
        }

        public abstract NpgsqlConnection CreateConnection();

        protected override NpgsqlConnection Connect() => CreateConnection();

        public Task<JObject> GetAsync(TKey id, string[] returnProperties) => GetAsync(id, false, returnProperties);

        public Task<IEnumerable<JObject>> GetAllAsync(int limit, string[] returnProperties) => GetAllAsync(limit, false, returnProperties);

        public Task<IEnumerable<JObject>> GetAllAsync(string[] returnProperties) => GetAllAsync(false, returnProperties);

        public Task<IEnumerable<JObject>> GetListAsync(TKey[] ids, string[] returnProperties) => GetListAsync(ids, false, returnProperties);

        public Task<JObject> UpdateAsync(TKey id, JObject model, string[] returnProperties) => UpdateAsync(id, model, null, returnProperties);

        public Task<IEnumerable<JObject>> UpdateListAsync(TKey[] ids, JObject[] models, string[] returnProperties) =>
            UpdateListAsync(ids, models, null, false, returnProperties);

        public async Task<(IEnumerable<JObject> models, int totalCount)> QueryFilterAsync(ConditionGroup filter, OrderBy orderBy, int limit, int offset, string[] returnProperties)
        {
            var page = await QueryFilterAsync(filter, orderBy, limit, offset, false, returnProperties);
            return (page.Items, page.Total);
        }

        public Task<JObject?> QueryFilterFirstAsync(ConditionGroup filter, OrderBy orderBy, bool @default, string[] returnProperties) =>
            QueryFilterFirstAsync(filter, orderBy, @default, false, returnProperties);

        public Task<JObject?> QueryFilterSingleAsync(ConditionGroup filter, bool @default, string[] returnProperties) =>
            QueryFilterSingleAsync(filter, @default, false, returnProperties);

        /// <summary>Runs a query of the model's table; each row's columns that the query answers fill its entity.</summary>
        public Task<IEnumerable<JObject>> QuerySqlAsync(string sql, string[] returnProperties) =>
            Store.Run(async (connection, transaction) =>
            {
                await using var command = new NpgsqlCommand(sql, connection, transaction);
                await using var reader = await command.ExecuteReaderAsync();
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var models = new List<JObject>();
                while (await reader.ReadAsync())
                {
                    var entity = Activator.CreateInstance<TEntity>();
                    foreach (var column in Store.Table.Columns.Where(c => names.Contains(c.Column)))
                        column.Property.SetValue(entity, column.FromDb(reader[column.Column]));
                    models.Add(ToModel(entity, returnProperties));
                }
                return (IEnumerable<JObject>)models;
            });
    }
}

namespace SAL.CRUD.Core.Implementations.Validation
{
    /// <summary>
    /// Checks a command of the older form: its action must be one of the model's Handlers and its body must meet the
    /// action's schema. A command that fails has its error published through the handler's client and answers false.
    /// </summary>
    public abstract class BaseModelValidation
    {
        private readonly ISalClient _salClient;
        protected ModelConfig _config;

        protected BaseModelValidation(ISalClient salClient, ModelConfig _sourceUrl)
        {
            this._salClient = salClient;
            _config = _sourceUrl;
        }

        public async Task<bool> ValidateCommand(string commandName, JObject command, CommandContext commandContext)
        {
            try
            {
                global::CRUD.Core.Implementations.Validation.BaseModelValidation.Validate(_config, commandName, command);
                return true;
            }
            catch (Exception e)
            {
                await _salClient.PublishResultAsync(e.ToDto("Validation"), commandContext);
                return false;
            }
        }
    }
}

namespace SAL.CRUD.Core.Syntax.Common
{
    /// <summary>The JSON schema of a model's properties (of an update: the key required, the rest optional).</summary>
    public static class SyntaxHelper
    {
        public static JSchema GetJSchema(ModelConfig config, bool isUpdate = false)
        {
            var keyName = config.KeyName ?? "Id";
            var schema = new JSchema { Type = JSchemaType.Object };
            if (isUpdate)
            {
                schema.Properties[keyName] = Of(new global::SAL.Schema.PropertyConfig { Name = keyName, Type = config.KeyType ?? "long" });
                schema.Required.Add(keyName);
            }
            foreach (var property in config.Properties ?? [])
            {
                schema.Properties[property.Name] = Of(property);
                if (property.IsRequired && !isUpdate) schema.Required.Add(property.Name);
            }
            return schema;
        }

        private static JSchema Of(global::SAL.Schema.PropertyConfig property)
        {
            var type = (property.Type ?? "").Trim();
            var nullable = type.EndsWith('?');
            type = type.TrimEnd('?');
            var kind = type switch
            {
                _ when type.EndsWith("[]") || type.StartsWith("List<") || type is "JArray" or "Array" => JSchemaType.Array,
                "string" => JSchemaType.String,
                "long" or "int" => JSchemaType.Integer,
                "double" or "decimal" or "float" => JSchemaType.Number,
                "bool" => JSchemaType.Boolean,
                "DateTime" => JSchemaType.String,
                "JObject" => JSchemaType.Object,
                _ => JSchemaType.String | JSchemaType.Number | JSchemaType.Integer | JSchemaType.Boolean | JSchemaType.Object | JSchemaType.Array
            };
            var schema = new JSchema { Type = nullable || !property.IsRequired ? kind | JSchemaType.Null : kind };
            if (property.Default != null) schema.Default = JToken.FromObject(property.Default);
            foreach (var value in property.Enums ?? []) schema.Enum.Add(JToken.FromObject(value));
            if (property.Properties is { Length: > 0 })
            {
                var nested = new JSchema { Type = JSchemaType.Object };
                foreach (var child in property.Properties)
                {
                    nested.Properties[child.Name] = Of(child);
                    if (child.IsRequired) nested.Required.Add(child.Name);
                }
                if (kind == JSchemaType.Array) schema.Items.Add(nested);
                else foreach (var pair in nested.Properties) schema.Properties[pair.Key] = pair.Value;
            }
            return schema;
        }
    }
}
