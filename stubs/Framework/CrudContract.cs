// Stand-in for the platform's CRUD.Core.Contract (missing framework): the requests and results of the typed CRUD
// stages, and the CRUDPatch builder of partial updates; plus how a stage turns them into a model command and back.
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using SAL.Schema.Filters;

namespace CRUD.Core.Contract
{
    public class CRUDGetRequest
    {
        public object Id { get; set; }
        public bool WithVersion { get; set; }
    }

    public class CRUDGetAllRequest
    {
    }

    public class CRUDGetListRequest
    {
        public object[] Ids { get; set; }
    }

    public class CRUDQueryRequest
    {
        public FilterNode Filter { get; set; }
        public OrderBy OrderBy { get; set; }
        public int Limit { get; set; }
        public int? Offset { get; set; }
    }

    public class CRUDQuerySingleRequest
    {
        public FilterNode Filter { get; set; }
        public bool Default { get; set; }
    }

    public class CRUDQueryFirstRequest
    {
        public FilterNode Filter { get; set; }
        public OrderBy OrderBy { get; set; }
        public bool Default { get; set; }
    }

    /// <summary>A query that answers only the selected properties of each row.</summary>
    public class CRUDQueryPropertiesRequest<T>
    {
        public FilterNode Filter { get; set; }
        public OrderBy OrderBy { get; set; }
        public int Limit { get; set; }
        public List<string> Properties { get; } = new();

        public CRUDQueryPropertiesRequest<T> Select(params Expression<Func<T, object>>[] properties)
        {
            Properties.AddRange(properties.Select(CRUDPatch.NameOf));
            return this;
        }
    }

    public class CRUDDeleteRequest
    {
        public object Id { get; set; }
    }

    /// <summary>A partial update of one row: the properties set, the condition, the expected version.</summary>
    public class CRUDUpdateRequest<T>
    {
        public object Id { get; set; }
        public List<(string Name, object Value)> Values { get; } = new();
        public FilterNode Filter { get; set; }
        public long? ExpectedVersionValue { get; set; }
        public bool WithVersionRequested { get; set; }
    }

    public static class CRUDPatch
    {
        public static CRUDPatch<T> Of<T>(object id) => new CRUDPatch<T> { Id = id };

        internal static string NameOf(LambdaExpression property)
        {
            var body = property.Body is UnaryExpression u ? u.Operand : property.Body;
            return body is MemberExpression m ? m.Member.Name : throw new ArgumentException($"'{property}' не выбирает свойство");
        }
    }

    public class CRUDPatch<T> : CRUDUpdateRequest<T>
    {
        public CRUDPatch<T> Set<TP>(Expression<Func<T, TP>> property, TP value)
        {
            Values.Add((CRUDPatch.NameOf(property), value));
            return this;
        }

        /// <summary>Updates only when the row meets the filter; otherwise the stage fails with LimitReached.</summary>
        public CRUDPatch<T> When(FilterNode filter)
        {
            Filter = filter;
            return this;
        }

        /// <summary>Updates only when the row still has this version; otherwise the stage fails with VersionConflict.</summary>
        public CRUDPatch<T> ExpectedVersion(long? version)
        {
            ExpectedVersionValue = version;
            return this;
        }

        public CRUDPatch<T> WithVersion(bool withVersion = true)
        {
            WithVersionRequested = withVersion;
            return this;
        }
    }

    public class CRUDModelResult<T>
    {
        public T Model { get; set; }
        public long? Version { get; set; }
    }

    public class CRUDPageResult<T>
    {
        public T[] Models { get; set; }
    }

    /// <summary>How the typed stages build a model command and read a model's reply.</summary>
    public static class CRUDReply
    {
        /// <summary>The key under which a model read with its version carries it.</summary>
        public const string VersionKey = "RowVersion";

        public static JObject Query(FilterNode filter, OrderBy orderBy, int? limit, int? offset)
        {
            var command = new JObject();
            if (filter != null) command["Filter"] = filter.ToJson();
            if (orderBy != null) command["OrderBy"] = JObject.FromObject(orderBy);
            if (limit != null) command["Limit"] = limit;
            if (offset != null) command["Offset"] = offset;
            return command;
        }

        /// <summary>An entity as a model command's body: its properties that have a value.</summary>
        public static JObject Model(object entity) => WithoutNulls(entity == null ? new JObject() : JObject.FromObject(entity));

        /// <summary>The object without its null properties.</summary>
        public static JObject WithoutNulls(JObject model)
        {
            foreach (var property in model.Properties().Where(p => p.Value.Type == JTokenType.Null).ToList())
                property.Remove();
            return model;
        }

        /// <summary>A model command's reply as a typed result: its one model, or its list of models.</summary>
        public static TResult As<TResult>(JObject reply)
        {
            var type = typeof(TResult);
            if (!type.IsGenericType) return reply.ToObject<TResult>();
            var item = type.GetGenericArguments()[0];
            var definition = type.GetGenericTypeDefinition();
            if (definition == typeof(CRUDModelResult<>))
            {
                var model = reply["Model"] as JObject;
                var result = Activator.CreateInstance(type);
                type.GetProperty("Version")!.SetValue(result, (long?)model?[VersionKey]);
                type.GetProperty("Model")!.SetValue(result, model == null ? null : model.ToObject(item));
                return (TResult)result;
            }
            if (definition == typeof(CRUDPageResult<>))
            {
                var models = reply["Models"] as JArray ?? new JArray();
                var array = Array.CreateInstance(item, models.Count);
                for (var i = 0; i < models.Count; i++) array.SetValue(models[i].ToObject(item), i);
                var result = Activator.CreateInstance(type);
                type.GetProperty("Models")!.SetValue(result, array);
                return (TResult)result;
            }
            return reply.ToObject<TResult>();
        }
    }
}
