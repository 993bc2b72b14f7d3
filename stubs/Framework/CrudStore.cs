// Stand-in for the storage engine inside the platform's CRUD.Core repositories (missing framework):
// maps an entity to its PostgreSQL table through the model's EF Core mapping, and runs the CRUD actions
// as SQL: filters, ordering, paging with a total, versions (the row's xmin), conditional updates,
// increments and bulk actions. Both repository generations store through it.
using System.Collections.Concurrent;
using System.Data.Common;
using System.Reflection;
using System.Text;
using CRUD.Core.Definitions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;
using SAL.Abstractions;
using SAL.Schema.Filters;

namespace CRUD.Core.Implementations
{
    /// <summary>One mapped property of an entity: its column and how its value goes to and from the database.</summary>
    public sealed class EntityColumn
    {
        public PropertyInfo Property { get; init; }
        public string Column { get; init; }
        public string StoreType { get; init; }
        public ValueConverter Converter { get; init; }
        public bool IsJson => StoreType is "jsonb" or "json";
        public bool IsArray => StoreType.EndsWith("[]");
        public Type ValueType => Nullable.GetUnderlyingType(Property.PropertyType) ?? Property.PropertyType;
        public string Quoted => "\"" + Column + "\"";

        public object ToDb(object value)
        {
            if (value == null) return DBNull.Value;
            if (Converter != null) value = Converter.ConvertToProvider(value);
            return value switch
            {
                null => DBNull.Value,
                DateTime d => d.ToUtc(),
                JToken t => t.Type == JTokenType.Null ? DBNull.Value : t.ToString(Newtonsoft.Json.Formatting.None),
                _ => value
            };
        }

        public object FromDb(object value)
        {
            if (value == null || value is DBNull) return null;
            if (Converter != null)
            {
                if (!Converter.ProviderClrType.IsInstanceOfType(value))
                    value = Convert.ChangeType(value, Nullable.GetUnderlyingType(Converter.ProviderClrType) ?? Converter.ProviderClrType);
                return Converter.ConvertFromProvider(value);
            }
            if (typeof(JToken).IsAssignableFrom(ValueType)) return JToken.Parse(value.ToString());
            if (ValueType.IsInstanceOfType(value)) return value;
            if (ValueType.IsEnum) return Enum.ToObject(ValueType, value);
            return Convert.ChangeType(value, ValueType);
        }

        /// <summary>A JSON value as the property's own value (for filters and patches).</summary>
        public object FromJson(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (typeof(JToken).IsAssignableFrom(Property.PropertyType)) return token;
            return token.ToObject(Property.PropertyType);
        }

        public NpgsqlParameter Parameter(string name, object dbValue)
        {
            var p = new NpgsqlParameter(name, dbValue ?? DBNull.Value);
            if (IsJson) p.NpgsqlDbType = NpgsqlDbType.Jsonb;
            return p;
        }
    }

    /// <summary>An entity's table, read from its EF Core mapping. The table name may carry its schema ("hub.projects").</summary>
    public sealed class EntityTable
    {
        private static readonly ConcurrentDictionary<Type, EntityTable> Cache = new();

        public string Schema { get; init; }
        public string Name { get; init; }
        public EntityColumn Key { get; init; }
        public IReadOnlyList<EntityColumn> Columns { get; init; }
        public IReadOnlyList<(string Name, bool Unique, string[] Columns)> Indexes { get; init; }
        public string Quoted => (Schema == null ? "" : "\"" + Schema + "\".") + "\"" + Name + "\"";

        public static EntityTable Of(Type entityType, Func<DbContext> createContext) => Cache.GetOrAdd(entityType, _ =>
        {
            using var context = createContext();
            var type = context.Model.FindEntityType(entityType) ?? throw new InvalidOperationException($"{entityType.Name} is not mapped by its context");
            var table = type.GetTableName();
            var schema = type.GetSchema();
            if (schema == null && table.Contains('.'))
            {
                schema = table[..table.IndexOf('.')];
                table = table[(table.IndexOf('.') + 1)..];
            }
            var store = StoreObjectIdentifier.Table(type.GetTableName(), type.GetSchema());
            EntityColumn Column(IProperty p) => new EntityColumn
            {
                Property = p.PropertyInfo,
                Column = p.GetColumnName(store) ?? p.GetColumnName(),
                StoreType = p.GetColumnType(),
                Converter = p.GetValueConverter()
            };
            var columns = type.GetProperties().Where(p => p.PropertyInfo != null).Select(Column).ToList();
            var key = type.FindPrimaryKey().Properties[0];
            return new EntityTable
            {
                Schema = schema,
                Name = table,
                Key = columns.First(c => c.Property.Name == key.PropertyInfo.Name),
                Columns = columns,
                Indexes = type.GetIndexes()
                    .Select(i => (i.GetDatabaseName(), i.IsUnique, i.Properties.Select(p => columns.First(c => c.Property.Name == p.Name).Column).ToArray()))
                    .ToList()
            };
        });

        public EntityColumn? Find(string name) =>
            Columns.FirstOrDefault(c => c.Property.Name == name) ??
            Columns.FirstOrDefault(c => string.Equals(c.Property.Name, name, StringComparison.OrdinalIgnoreCase)) ??
            Columns.FirstOrDefault(c => string.Equals(c.Column, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The SQL of the CRUD actions over one entity's table.</summary>
    public class CrudStore<TEntity, TKey> where TEntity : class
    {
        private const string VersionColumn = "__version";
        private readonly Func<NpgsqlConnection> _connect;
        private readonly string _keyName;

        public CrudStore(EntityTable table, Func<NpgsqlConnection> connect, string keyName)
        {
            Table = table;
            _connect = connect;
            _keyName = string.IsNullOrEmpty(keyName) ? "Id" : keyName;
        }

        public EntityTable Table { get; }

        /// <summary>The column a model property name stands for; the model's key name stands for the key.</summary>
        public EntityColumn ColumnOf(string name) =>
            (name == _keyName ? Table.Key : Table.Find(name))
            ?? throw new SALCommandException("ValidationFailed", $"Свойство '{name}' не найдено в модели");

        private string SelectList => string.Join(", ", Table.Columns.Select(c => c.Quoted)) + $", xmin::text::bigint AS \"{VersionColumn}\"";

        public async Task<T> Run<T>(Func<NpgsqlConnection, NpgsqlTransaction, Task<T>> work)
        {
            await using var connection = _connect();
            await connection.OpenAsync();
            await using var transaction = await connection.BeginTransactionAsync();
            try
            {
                var result = await work(connection, transaction);
                await transaction.CommitAsync();
                return result;
            }
            catch (PostgresException e)
            {
                throw new SALCommandException(e.SqlState == PostgresErrorCodes.UniqueViolation ? "UniqueViolation" : "DatabaseError", e.MessageText + (e.Detail == null ? "" : ": " + e.Detail));
            }
        }

        public async Task<List<(TEntity Entity, long Version)>> Read(NpgsqlConnection connection, NpgsqlTransaction transaction, string where, IEnumerable<NpgsqlParameter> parameters, string tail = "")
        {
            var command = new NpgsqlCommand($"SELECT {SelectList} FROM {Table.Quoted}{(string.IsNullOrEmpty(where) ? "" : " WHERE " + where)}{tail}", connection, transaction);
            command.Parameters.AddRange(parameters.ToArray());
            await using var reader = await command.ExecuteReaderAsync();
            var rows = new List<(TEntity, long)>();
            while (await reader.ReadAsync()) rows.Add(Materialize(reader));
            return rows;
        }

        private (TEntity, long) Materialize(DbDataReader reader)
        {
            var entity = Activator.CreateInstance<TEntity>();
            foreach (var column in Table.Columns)
                column.Property.SetValue(entity, column.FromDb(reader[column.Column]));
            return (entity, reader.GetInt64(reader.GetOrdinal(VersionColumn)));
        }

        public async Task<(TEntity Entity, long Version)> Insert(NpgsqlConnection connection, NpgsqlTransaction transaction, TEntity entity)
        {
            var key = Table.Key.Property.GetValue(entity);
            var columns = Table.Columns.Where(c => c != Table.Key || (key != null && !Equals(key, default(TKey)))).ToList();
            var command = new NpgsqlCommand(
                $"INSERT INTO {Table.Quoted} ({string.Join(", ", columns.Select(c => c.Quoted))}) VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))}) RETURNING {SelectList}",
                connection, transaction);
            for (var i = 0; i < columns.Count; i++)
                command.Parameters.Add(columns[i].Parameter("p" + i, columns[i].ToDb(columns[i].Property.GetValue(entity))));
            await using var reader = await command.ExecuteReaderAsync();
            await reader.ReadAsync();
            return Materialize(reader);
        }

        /// <summary>Writes every column of the entity to its row, adds the increments, on the conditions given; null when no row meets them.</summary>
        public async Task<(TEntity Entity, long Version)?> Write(NpgsqlConnection connection, NpgsqlTransaction transaction, TEntity entity, JObject? increment, long? version, FilterNode? filter)
        {
            var parameters = new List<NpgsqlParameter>();
            var sets = new List<string>();
            var incremented = increment?.Properties().Select(p => ColumnOf(p.Name)).ToHashSet() ?? new HashSet<EntityColumn>();
            foreach (var column in Table.Columns.Where(c => c != Table.Key && !incremented.Contains(c)))
            {
                parameters.Add(column.Parameter("s" + parameters.Count, column.ToDb(column.Property.GetValue(entity))));
                sets.Add($"{column.Quoted} = @s{parameters.Count - 1}");
            }
            foreach (var property in increment?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                var column = ColumnOf(property.Name);
                parameters.Add(column.Parameter("s" + parameters.Count, column.ToDb(column.FromJson(property.Value))));
                sets.Add($"{column.Quoted} = COALESCE({column.Quoted}, 0) + @s{parameters.Count - 1}");
            }
            var where = new StringBuilder($"{Table.Key.Quoted} = @key");
            parameters.Add(Table.Key.Parameter("key", Table.Key.ToDb(Table.Key.Property.GetValue(entity))));
            if (version != null)
            {
                where.Append(" AND xmin::text::bigint = @version");
                parameters.Add(new NpgsqlParameter("version", version.Value));
            }
            if (filter != null) where.Append(" AND ").Append(Where(filter, parameters));
            var command = new NpgsqlCommand($"UPDATE {Table.Quoted} SET {string.Join(", ", sets)} WHERE {where} RETURNING {SelectList}", connection, transaction);
            command.Parameters.AddRange(parameters.ToArray());
            await using var reader = await command.ExecuteReaderAsync();
            return await reader.ReadAsync() ? Materialize(reader) : null;
        }

        public async Task<int> Delete(NpgsqlConnection connection, NpgsqlTransaction transaction, string where, IEnumerable<NpgsqlParameter> parameters)
        {
            var command = new NpgsqlCommand($"DELETE FROM {Table.Quoted}{(string.IsNullOrEmpty(where) ? "" : " WHERE " + where)}", connection, transaction);
            command.Parameters.AddRange(parameters.ToArray());
            return await command.ExecuteNonQueryAsync();
        }

        public async Task<int> Count(NpgsqlConnection connection, NpgsqlTransaction transaction, string where, IEnumerable<NpgsqlParameter> parameters)
        {
            var command = new NpgsqlCommand($"SELECT count(*) FROM {Table.Quoted}{(string.IsNullOrEmpty(where) ? "" : " WHERE " + where)}", connection, transaction);
            command.Parameters.AddRange(parameters.ToArray());
            return Convert.ToInt32(await command.ExecuteScalarAsync());
        }

        public string KeyIs(TKey id, List<NpgsqlParameter> parameters)
        {
            parameters.Add(Table.Key.Parameter("k" + parameters.Count, Table.Key.ToDb(id)));
            return $"{Table.Key.Quoted} = @k{parameters.Count - 1}";
        }

        public string KeyIn(IEnumerable<TKey> ids, List<NpgsqlParameter> parameters)
        {
            parameters.Add(new NpgsqlParameter("k" + parameters.Count, Typed(ids.Select(id => Table.Key.ToDb(id)), Table.Key)));
            return $"{Table.Key.Quoted} = ANY(@k{parameters.Count - 1})";
        }

        /// <summary>A typed array of database values, as PostgreSQL takes it for = ANY(...); an empty one typed as the column.</summary>
        private Array Typed(IEnumerable<object> values, EntityColumn column)
        {
            var list = values.Where(v => v != null && v is not DBNull).ToList();
            var type = list.FirstOrDefault()?.GetType() ?? Nullable.GetUnderlyingType(column.Converter?.ProviderClrType ?? column.ValueType) ?? column.Converter?.ProviderClrType ?? column.ValueType;
            var array = Array.CreateInstance(type, list.Count);
            for (var i = 0; i < list.Count; i++) array.SetValue(list[i], i);
            return array;
        }

        public string Order(OrderBy? orderBy) => orderBy == null || string.IsNullOrEmpty(orderBy.Name)
            ? $" ORDER BY {Table.Key.Quoted}"
            : $" ORDER BY {ColumnOf(orderBy.Name).Quoted}{(orderBy.Desc ? " DESC" : "")}, {Table.Key.Quoted}";

        /// <summary>The SQL condition of a filter; its values become parameters.</summary>
        public string Where(FilterNode? node, List<NpgsqlParameter> parameters)
        {
            if (node == null) return "TRUE";
            if (node.IsGroup)
            {
                var parts = (node.Conditions ?? new List<FilterNode>()).Where(c => c != null).Select(c => "(" + Where(c, parameters) + ")").ToList();
                if (parts.Count == 0) return "TRUE";
                return string.Join(node.Operator == ConditionOperator.Or ? " OR " : " AND ", parts);
            }
            if (string.IsNullOrEmpty(node.Name)) return "TRUE";
            if (node.Name.Contains('.') && Table.Find(node.Name) == null && Table.Find(node.Name[..node.Name.IndexOf('.')]) is { IsJson: true } json)
                return InJson(json, node, parameters);
            var column = ColumnOf(node.Name);
            var compare = node.Compare ?? CompareOperator.Equal;
            string P(object value, NpgsqlDbType? type = null, bool untyped = false)
            {
                var p = untyped ? new NpgsqlParameter("f" + parameters.Count, value) : type == null ? column.Parameter("f" + parameters.Count, value) : new NpgsqlParameter("f" + parameters.Count, type.Value) { Value = value ?? DBNull.Value };
                parameters.Add(p);
                return "@" + p.ParameterName;
            }
            object Single(JToken value) => column.ToDb(column.FromJson(value));
            Array Many(JToken value) => Typed((value is JArray a ? a : new JArray(value)).Select(v => Single(v)), column);
            string Text(JToken value) => value?.Type == JTokenType.Null || value == null ? null : value.Type == JTokenType.String ? (string)value : value.ToString(Newtonsoft.Json.Formatting.None);
            var c = column.Quoted;
            var text = column.IsJson || column.IsArray ? $"{c}::text" : c;
            var value = node.Value;
            string Like(string pattern) => $"{text} LIKE {P(pattern)}";
            string Escape(string s) => s?.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            return compare switch
            {
                CompareOperator.Equal when value == null || value.Type == JTokenType.Null => $"{c} IS NULL",
                CompareOperator.NotEqual when value == null || value.Type == JTokenType.Null => $"{c} IS NOT NULL",
                CompareOperator.Equal when column.IsJson => $"{c} = {P(Text(value), NpgsqlDbType.Jsonb)}",
                CompareOperator.NotEqual when column.IsJson => $"{c} IS DISTINCT FROM {P(Text(value), NpgsqlDbType.Jsonb)}",
                CompareOperator.Equal => $"{c} = {P(Single(value))}",
                CompareOperator.NotEqual => $"{c} IS DISTINCT FROM {P(Single(value))}",
                CompareOperator.LessThan => $"{c} < {P(Single(value))}",
                CompareOperator.LessThanOrEqual => $"{c} <= {P(Single(value))}",
                CompareOperator.GreaterThan => $"{c} > {P(Single(value))}",
                CompareOperator.GreaterThanOrEqual => $"{c} >= {P(Single(value))}",
                CompareOperator.StartsWith => $"{text} LIKE {P(Escape(Text(value)) + "%", NpgsqlDbType.Text)}",
                CompareOperator.Contains => $"{text} LIKE {P("%" + Escape(Text(value)) + "%", NpgsqlDbType.Text)}",
                CompareOperator.EndsWith => $"{text} LIKE {P("%" + Escape(Text(value)), NpgsqlDbType.Text)}",
                CompareOperator.NotStartsWith => $"{text} NOT LIKE {P(Escape(Text(value)) + "%", NpgsqlDbType.Text)}",
                CompareOperator.NotContains => $"{text} NOT LIKE {P("%" + Escape(Text(value)) + "%", NpgsqlDbType.Text)}",
                CompareOperator.NotEndsWith => $"{text} NOT LIKE {P("%" + Escape(Text(value)), NpgsqlDbType.Text)}",
                CompareOperator.Regex => $"{text} ~ {P(Text(value), NpgsqlDbType.Text)}",
                CompareOperator.NotRegex => $"{text} !~ {P(Text(value), NpgsqlDbType.Text)}",
                CompareOperator.RegexCase => $"{text} ~* {P(Text(value), NpgsqlDbType.Text)}",
                CompareOperator.NotRegexCase => $"{text} !~* {P(Text(value), NpgsqlDbType.Text)}",
                CompareOperator.In => $"{c} = ANY({P(Many(value), null, true)})",
                CompareOperator.NotIn => $"({c} IS NULL OR NOT ({c} = ANY({P(Many(value), null, true)})))",
                CompareOperator.IsNull => $"{c} IS NULL",
                CompareOperator.IsNotNull => $"{c} IS NOT NULL",
                CompareOperator.Between => $"{c} BETWEEN {P(Single(value[0]))} AND {P(Single(value[1]))}",
                CompareOperator.NotBetween => $"{c} NOT BETWEEN {P(Single(value[0]))} AND {P(Single(value[1]))}",
                CompareOperator.JsonIn => $"{c}::jsonb @> {P(Text(value), NpgsqlDbType.Jsonb)}",
                CompareOperator.JsonNotIn => $"NOT ({c}::jsonb @> {P(Text(value), NpgsqlDbType.Jsonb)})",
                CompareOperator.JsonWithin => $"{c}::jsonb <@ {P(Text(value), NpgsqlDbType.Jsonb)}",
                CompareOperator.JsonPath => $"{c}::jsonb @? {P(Text(value), NpgsqlDbType.Text)}::jsonpath",
                CompareOperator.JsonArrayIn => $"{c}::jsonb ?| {P((value is JArray a ? a : new JArray(value)).Select(Text).ToArray(), NpgsqlDbType.Array | NpgsqlDbType.Text)}",
                CompareOperator.JsonArrayNotIn => $"NOT ({c}::jsonb ?| {P((value is JArray a ? a : new JArray(value)).Select(Text).ToArray(), NpgsqlDbType.Array | NpgsqlDbType.Text)})",
                _ => throw new SALCommandException("ValidationFailed", $"Неизвестное сравнение '{compare}'")
            };
        }

        /// <summary>A condition on a value inside a JSON column, named "Column.Key.Key": that value as text.</summary>
        private static string InJson(EntityColumn json, FilterNode node, List<NpgsqlParameter> parameters)
        {
            var path = new NpgsqlParameter("f" + parameters.Count, NpgsqlDbType.Array | NpgsqlDbType.Text) { Value = node.Name.Split('.')[1..] };
            parameters.Add(path);
            var at = $"({json.Quoted} #>> @{path.ParameterName})";
            var value = node.Value == null || node.Value.Type == JTokenType.Null ? null : node.Value.Type == JTokenType.String ? (string)node.Value : node.Value.ToString(Newtonsoft.Json.Formatting.None);
            var p = new NpgsqlParameter("f" + parameters.Count, NpgsqlDbType.Text) { Value = (object)value ?? DBNull.Value };
            parameters.Add(p);
            return (node.Compare ?? CompareOperator.Equal) switch
            {
                CompareOperator.Equal when value == null => $"{at} IS NULL",
                CompareOperator.NotEqual when value == null => $"{at} IS NOT NULL",
                CompareOperator.Equal => $"{at} = @{p.ParameterName}",
                CompareOperator.NotEqual => $"{at} IS DISTINCT FROM @{p.ParameterName}",
                var compare => throw new SALCommandException("ValidationFailed", $"Сравнение '{compare}' не применяется к значению внутри JSON ('{node.Name}')")
            };
        }
    }
}
