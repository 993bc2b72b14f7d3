// Stand-in for the platform's CRUD.Core.Definitions and CRUD.Core.Settings (missing framework): the model
// service contracts, the repository contracts the generated executors call, and the model configuration.
using Newtonsoft.Json.Linq;
using SAL.Schema;
using SAL.Schema.Filters;

namespace CRUD.Core.Definitions
{
    /// <summary>Hands out the executor of a loaded CRUD model by the model's name.</summary>
    public interface ICRUDServiceManager
    {
        ICRUDCommandExecutor? GetService(string modelName);
    }

    public interface ICRUDCommandExecutor
    {
        Task<JObject> ExecuteAsync(string commandName, JObject? command);
    }

    public interface IEntity<TKey>
    {
        TKey Id { get; set; }
    }

    /// <summary>Options of an update: deltas to add, a condition the row must meet, the version it must have.</summary>
    public class UpdateOptions
    {
        public JObject? Increment { get; set; }
        public FilterNode? Filter { get; set; }
        public long? ExpectedVersion { get; set; }
        public bool WithVersion { get; set; }
    }

    /// <summary>Options of an update or delete over every row a filter matches.</summary>
    public class BulkOptions
    {
        public FilterNode Filter { get; set; }
        public int Limit { get; set; } = Settings.CrudLimits.MaxAffectedRows;
        public JObject Increment { get; set; }
        public bool SkipLocked { get; set; }
        public bool Test { get; set; }
        public bool WithVersion { get; set; }
    }

    public class BulkResult<T>
    {
        public int Affected { get; set; }
        public JArray Ids { get; set; }
        public bool Truncated { get; set; }
        public IEnumerable<T>? Models { get; set; }
    }

    /// <summary>A page of a query and the count of all rows the filter matches.</summary>
    public class QueryPage<T>
    {
        public QueryPage(IEnumerable<T> items, int total)
        {
            Items = items;
            Total = total;
        }

        public IEnumerable<T> Items { get; }
        public int Total { get; }
        public IEnumerable<T> Item1 => Items;
        public int Item2 => Total;
        public IEnumerable<T> Models => Items;
        public int Count => Total;
        public int TotalCount => Total;
        public IEnumerable<T> items => Items;
        public int total => Total;

        public void Deconstruct(out IEnumerable<T> items, out int total)
        {
            items = Items;
            total = Total;
        }
    }

    public interface ICRUDDapperSimpleRepository<TModel, TEntity, TKey>
    {
        Task<TModel> AddAsync(TModel model, string[] returnProperties);
        Task<IEnumerable<TModel>> AddListAsync(TModel[] models, string[] returnProperties);
        Task<TModel> GetAsync(TKey id, bool withVersion, string[] returnProperties);
        Task<IEnumerable<TModel>> GetAllAsync(int limit, bool withVersion, string[] returnProperties);
        Task<IEnumerable<TModel>> GetAllAsync(bool withVersion, string[] returnProperties);
        Task<IEnumerable<TModel>> GetListAsync(TKey[] ids, bool withVersion, string[] returnProperties);
        Task<TModel> UpdateAsync(TKey id, TModel model, UpdateOptions options, string[] returnProperties);
        Task<IEnumerable<TModel>> UpdateListAsync(TKey[] ids, TModel[] models, long?[] expectedVersions, bool withVersion, string[] returnProperties);
        Task DeleteAsync(TKey id);
        Task DeleteListAsync(TKey[] ids);
        Task DeleteAllAsync();
        Task<QueryPage<TModel>> QueryFilterAsync(FilterNode filter, OrderBy orderBy, int limit, int offset, bool withVersion, string[] returnProperties);
        Task<TModel?> QueryFilterFirstAsync(FilterNode filter, OrderBy orderBy, bool @default, bool withVersion, string[] returnProperties);
        Task<TModel?> QueryFilterSingleAsync(FilterNode filter, bool @default, bool withVersion, string[] returnProperties);
        Task<QueryPage<TModel>> QueryPropertiesAsync(FilterNode filter, OrderBy orderBy, int limit, int offset, string[] properties);
    }

    public interface ICRUDSimpleRepository<TModel, TEntity, TKey>
    {
        Task<TModel> AddAsync(TModel model, string[] returnProperties);
        Task<IEnumerable<TModel>> AddListAsync(TModel[] models, string[] returnProperties);
        Task<TModel> GetAsync(TKey id, bool withVersion, string[] returnProperties);
        Task<IEnumerable<TModel>> GetAllAsync(int limit, bool withVersion, string[] returnProperties);
        Task<IEnumerable<TModel>> GetAllAsync(bool withVersion, string[] returnProperties);
        Task<IEnumerable<TModel>> GetListAsync(TKey[] ids, bool withVersion, string[] returnProperties);
        Task<TModel> UpdateAsync(TKey id, TModel model, UpdateOptions options, string[] returnProperties);
        Task<IEnumerable<TModel>> UpdateListAsync(TKey[] ids, TModel[] models, long?[] expectedVersions, bool withVersion, string[] returnProperties);
        Task<BulkResult<TModel>> UpdateBulkAsync(TModel model, BulkOptions options, string[] returnProperties);
        Task<BulkResult<TModel>> DeleteBulkAsync(BulkOptions options);
        Task DeleteAsync(TKey id);
        Task DeleteListAsync(TKey[] ids);
        Task DeleteAllAsync();
        Task<QueryPage<TModel>> QueryFilterAsync(FilterNode filter, OrderBy orderBy, int limit, int offset, bool withVersion, string[] returnProperties);
        Task<TModel?> QueryFilterFirstAsync(FilterNode filter, OrderBy orderBy, bool defaultOnEmpty, bool withVersion, string[] returnProperties);
        Task<TModel?> QueryFilterSingleAsync(FilterNode filter, bool defaultOnEmpty, bool withVersion, string[] returnProperties);
        Task<QueryPage<TModel>> QueryPropertiesAsync(FilterNode filter, OrderBy orderBy, int limit, int offset, string[] properties);
    }
}

namespace CRUD.Core.Settings
{
    /// <summary>A CRUD model: its name, table, command prefix, key, repository kind, properties and enabled actions.</summary>
    public class ModelConfig
    {
        public string Name { get; set; }
        public string Table { get; set; }
        public string ServiceType { get; set; }
        public string KeyName { get; set; } = "Id";
        public string KeyType { get; set; } = "long";
        public string Type { get; set; }
        public string Database { get; set; }
        public bool ExternalTable { get; set; }
        public bool Identity { get; set; } = true;
        public PropertyConfig[] Properties { get; set; }
        public string[] Handlers { get; set; }
    }

    public static class CrudLimits
    {
        public static int MaxAffectedRows { get; set; } = 1000;
    }
}
