// Stand-in for the parts of Newtonsoft.Json.Schema (a package this build may not use, for its licence) that the
// older command handlers build: a JSON schema object tree (JSchema) and its type flags (JSchemaType).
using Newtonsoft.Json.Linq;

namespace Newtonsoft.Json.Schema
{
    [Flags]
    public enum JSchemaType
    {
        None = 0,
        String = 1,
        Number = 2,
        Integer = 4,
        Boolean = 8,
        Object = 16,
        Array = 32,
        Null = 64
    }

    /// <summary>A JSON schema: the type, default, properties, enum values, items, alternatives and required names.</summary>
    public class JSchema
    {
        public JSchemaType? Type { get; set; }
        public JToken Default { get; set; }
        public IDictionary<string, JSchema> Properties { get; } = new Dictionary<string, JSchema>();
        public IList<JToken> Enum { get; } = new List<JToken>();
        public IList<JSchema> Items { get; } = new List<JSchema>();
        public IList<JSchema> AnyOf { get; } = new List<JSchema>();
        public ICollection<string> Required { get; } = new List<string>();
    }
}
