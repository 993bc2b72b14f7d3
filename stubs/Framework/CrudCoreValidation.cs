// Stand-in for the platform's command validation (missing framework): CRUD.Core.Syntax.Common.CommandSchemas
// (the command schema of each CRUD action, built from the ModelConfig), CRUD.Core.Implementations.Validation
// (BaseModelValidation) and the checker of a JSON command against property configs (SAL.Schema).
using System.Text.RegularExpressions;
using CRUD.Core.Settings;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace SAL.Schema
{
    /// <summary>Checks a JSON object against property configs: required, type, enums, pattern, lengths and bounds, nested.</summary>
    public static class SchemaValidation
    {
        public static void Validate(PropertyConfig[] schema, JObject command, string path = "")
        {
            if (schema == null) return;
            command ??= new JObject();
            foreach (var property in schema)
            {
                var name = path + property.Name;
                var value = command.GetValue(property.Name, StringComparison.OrdinalIgnoreCase);
                if (value == null || value.Type == JTokenType.Null)
                {
                    if (property.IsRequired) Fail($"Свойство '{name}' обязательно");
                    continue;
                }
                if (!TypeMatches(property.Type, value))
                    Fail($"Свойство '{name}' должно иметь тип {property.Type}, а не {value.Type}");
                if (property.NotEmpty && (value.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)value) || value is JContainer { Count: 0 }))
                    Fail($"Свойство '{name}' не может быть пустым");
                if (property.Enums is { Length: > 0 } && value is JValue scalar && !property.Enums.Any(e => string.Equals(e?.ToString(), scalar.ToString(), StringComparison.Ordinal)))
                    Fail($"Свойство '{name}' должно быть одним из: {string.Join(", ", property.Enums)}");
                if (value.Type == JTokenType.String)
                {
                    var text = (string)value;
                    if (!string.IsNullOrEmpty(property.Pattern) && !Regex.IsMatch(text, property.Pattern))
                        Fail($"Свойство '{name}' не отвечает шаблону {property.Pattern}");
                    if (property.MinLength != null && text.Length < property.MinLength) Fail($"Свойство '{name}' короче {property.MinLength}");
                    if (property.MaxLength != null && text.Length > property.MaxLength) Fail($"Свойство '{name}' длиннее {property.MaxLength}");
                }
                if (value.Type is JTokenType.Integer or JTokenType.Float)
                {
                    var number = (double)value;
                    if (property.Min != null && number < property.Min) Fail($"Свойство '{name}' меньше {property.Min}");
                    if (property.Max != null && number > property.Max) Fail($"Свойство '{name}' больше {property.Max}");
                }
                if (property.Properties is { Length: > 0 })
                {
                    if (value is JObject nested) Validate(property.Properties, nested, name + ".");
                    else if (value is JArray items)
                        for (var i = 0; i < items.Count; i++)
                            if (items[i] is JObject item) Validate(property.Properties, item, $"{name}[{i}].");
                }
            }
        }

        private static void Fail(string message) => throw new SALCommandException("ValidationFailed", message);

        private static bool TypeMatches(string type, JToken value)
        {
            var t = (type ?? "").Replace("?", "").Trim();
            if (t.EndsWith("[]") || t.StartsWith("List<") || t is "JArray" or "Array" or "array")
                return value.Type == JTokenType.Array;
            return t switch
            {
                "string" or "String" or "text" => value.Type is JTokenType.String or JTokenType.Guid or JTokenType.Date,
                "long" or "int" or "Int32" or "Int64" or "integer" or "short" => value.Type == JTokenType.Integer,
                "double" or "decimal" or "float" or "number" => value.Type is JTokenType.Integer or JTokenType.Float,
                "bool" or "Boolean" or "boolean" => value.Type == JTokenType.Boolean,
                "DateTime" or "DateTimeOffset" => value.Type == JTokenType.Date || value.Type == JTokenType.String && DateTime.TryParse((string)value, out _),
                "JObject" or "object" => value.Type == JTokenType.Object,
                _ => true
            };
        }
    }
}

namespace CRUD.Core.Syntax.Common
{
    using SAL.Schema;

    /// <summary>The command schema of each CRUD action of a model, built from its ModelConfig.</summary>
    public static class CommandSchemas
    {
        public static PropertyConfig[] Of(ModelConfig config, string commandName)
        {
            var keyType = config.KeyType ?? "long";
            PropertyConfig P(string name, string type, bool required = false, PropertyConfig[] properties = null) =>
                new PropertyConfig { Name = name, Type = type, IsRequired = required, Properties = properties };
            var model = config.Properties ?? [];
            var optional = model.Select(p => new PropertyConfig
            {
                Name = p.Name, Type = p.Type, Enums = p.Enums, Pattern = p.Pattern, Min = p.Min, Max = p.Max,
                MinLength = p.MinLength, MaxLength = p.MaxLength, Properties = p.Properties
            }).ToArray();
            var withKey = new[] { P(config.KeyName ?? "Id", keyType, true) }.Concat(optional.Where(p => p.Name != (config.KeyName ?? "Id"))).ToArray();
            var returnProperties = P("ReturnProperties", "string[]");
            var withVersion = P("WithVersion", "bool");
            var op = commandName.Contains('.') ? commandName[(commandName.LastIndexOf('.') + 1)..] : commandName;
            return op switch
            {
                "Add" => model.Append(returnProperties).ToArray(),
                "AddList" => [P("Models", "JArray", true, model), returnProperties],
                "Get" => [P("Id", keyType, true), withVersion, returnProperties],
                "GetAll" => [P("Limit", "int?"), withVersion, returnProperties],
                "GetList" => [P("Ids", keyType + "[]", true), withVersion, returnProperties],
                "Update" => [P("Model", "JObject", true, withKey), P("Increment", "JObject"), P("Filter", "JObject"), P("ExpectedVersion", "long?"), withVersion, returnProperties],
                "UpdateList" => [P("Models", "JArray", true, withKey), P("ExpectedVersions", "JArray"), withVersion, returnProperties],
                "Delete" => [P("Id", keyType, true)],
                "DeleteList" => [P("Ids", keyType + "[]", true)],
                "QueryFilter" => [P("Filter", "JObject"), P("OrderBy", "JObject"), P("Limit", "int?"), P("Offset", "int?"), withVersion, returnProperties],
                "QueryFilterFirst" => [P("Filter", "JObject"), P("OrderBy", "JObject"), P("Default", "bool"), withVersion, returnProperties],
                "QueryFilterSingle" => [P("Filter", "JObject"), P("Default", "bool"), withVersion, returnProperties],
                "QueryProperties" => [P("Filter", "JObject"), P("OrderBy", "JObject"), P("Limit", "int?"), P("Offset", "int?"), P("Properties", "string[]", true)],
                _ => []
            };
        }
    }
}

namespace CRUD.Core.Implementations.Validation
{
    using SAL.Schema;
    using CRUD.Core.Syntax.Common;

    /// <summary>Checks a CRUD command: its action must be one of the model's Handlers, and its body must meet the action's schema.</summary>
    public abstract class BaseModelValidation
    {
        protected ModelConfig _config;

        protected BaseModelValidation(ModelConfig config)
        {
            _config = config;
        }

        public void ValidateCommand(string commandName, JObject command) => Validate(_config, commandName, command);

        /// <summary>The check of a command against a model's config, which both command generations make.</summary>
        public static void Validate(ModelConfig config, string commandName, JObject command)
        {
            var op = commandName.Contains('.') ? commandName[(commandName.LastIndexOf('.') + 1)..] : commandName;
            if (config.Handlers != null && !config.Handlers.Contains(op))
                throw new SALCommandException("HandlerNotConfigured", $"Действие '{op}' не входит в Handlers модели '{config.Name}'");
            SchemaValidation.Validate(CommandSchemas.Of(config, op), command);
        }
    }
}
