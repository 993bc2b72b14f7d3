// Stand-in for the platform's SAL.Schema (missing framework): property configs of models and commands,
// the schema-provider contract, and the query filter (FilterNode, OrderBy) in its JSON shape.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace SAL.Schema
{
    /// <summary>One property of a model, command or result: its name, type and rules.</summary>
    public class PropertyConfig
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool IsRequired { get; set; }
        public object[] Enums { get; set; }
        public PropertyConfig[] Properties { get; set; }
        public string Pattern { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public int? MinLength { get; set; }
        public int? MaxLength { get; set; }
        public bool NotEmpty { get; set; }
        public bool Unique { get; set; }
        public object Default { get; set; }
    }

    public interface ICommandSchemaProvider
    {
        PropertyConfig[] GetCommandSchema(string commandName);
        PropertyConfig[] GetResultSchema(string commandName);
    }

    /// <summary>The property configs of a JSON-typed entity property, as JSON.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class PropertiesAttribute : Attribute
    {
        public PropertiesAttribute(string json) => Json = json;

        public string Json { get; }
    }
}

namespace SAL.Schema.Filters
{
    public enum ConditionOperator { And, Or }

    public enum CompareOperator
    {
        Equal, NotEqual, LessThan, LessThanOrEqual, GreaterThan, GreaterThanOrEqual,
        StartsWith, Contains, EndsWith, NotStartsWith, NotContains, NotEndsWith,
        Regex, NotRegex, RegexCase, NotRegexCase, In, NotIn, IsNull, IsNotNull, Between, NotBetween,
        JsonIn, JsonNotIn, JsonPath, JsonArrayIn, JsonArrayNotIn, JsonWithin
    }

    /// <summary>
    /// A query filter: a group (Operator over Conditions, nested) or a single condition (Name, Type, Compare, Value).
    /// JSON: {"Operator":"And","Conditions":[{"Name":"Id","Type":"long","Compare":"Equal","Value":1}]}.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class FilterNode
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public ConditionOperator? Operator { get; set; }
        public List<FilterNode> Conditions { get; set; }

        public string Name { get; set; }
        public string Type { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public CompareOperator? Compare { get; set; }
        public JToken Value { get; set; }

        [JsonIgnore]
        public bool IsGroup => Operator != null || Conditions != null;

        /// <summary>The filter given in a command, or null when it gives none.</summary>
        public static FilterNode From(JToken? token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return null;
            if (token.Type == JTokenType.String)
                token = JToken.Parse((string)token);
            return token.ToObject<FilterNode>();
        }

        public static implicit operator FilterNode(JObject token) => From(token);

        public JObject ToJson() => JObject.FromObject(this);
    }

    public class OrderBy
    {
        public string Name { get; set; }
        public bool Desc { get; set; }
    }
}
