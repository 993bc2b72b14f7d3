// Stand-in for the platform's script helpers, ELTATIX.Script.Helpers (missing framework): QB, the builder of
// query filters in their JSON shape, the property type names, and reading a JSON reply as a type.
using Newtonsoft.Json.Linq;
using SAL.Schema.Filters;

namespace ELTATIX.Script.Helpers
{
    public static class QB
    {
        /// <summary>A group: {"Operator": op, "Conditions": [...]}; null conditions are left out.</summary>
        public static JObject Filter(string op, params object[] conditions) => new JObject
        {
            ["Operator"] = op,
            ["Conditions"] = new JArray((conditions ?? []).Where(c => c != null).Select(c => c as JToken ?? JToken.FromObject(c)))
        };

        public static JObject Filter(ConditionOperator op, object[] conditions) => Filter(op.ToString(), conditions);

        public static JObject Group(string op, params object[] conditions) => Filter(op, conditions);

        /// <summary>A condition: {"Name": id, "Type": type, "Compare": expr, "Value": value}.</summary>
        public static JObject Condition(string type, string id, string expr, object value) => new JObject
        {
            ["Name"] = id,
            ["Type"] = type,
            ["Compare"] = expr,
            ["Value"] = value == null ? JValue.CreateNull() : value as JToken ?? JToken.FromObject(value)
        };

        public static JObject Condition(string type, string id, CompareOperator expr, object value) => Condition(type, id, expr.ToString(), value);

        public static JToken OrderBy(string name, bool desc) => new JObject { ["Name"] = name, ["Desc"] = desc };
    }

    /// <summary>The type names of filter conditions.</summary>
    public static class PropertyTypes
    {
        public const string Text = "string";
        public const string String = "string";
        public const string Int64 = "long";
        public const string DateTime = "DateTime";
    }

    public static class JTokenExtensions
    {
        public static T As<T>(this JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return default;
            if (typeof(T) != typeof(JObject) && typeof(JObject).IsAssignableFrom(typeof(T)) && token is JObject source)
            {
                // A result class that is itself a JObject: the same properties, in an object of that class.
                var copy = (JObject)Activator.CreateInstance(typeof(T));
                foreach (var property in source.Properties()) copy.Add(property.Name, property.Value.DeepClone());
                return (T)(object)copy;
            }
            return token.ToObject<T>();
        }
    }
}
