using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.HELPER
{
    public class PropertiesHelper
    {
        /// <summary>
        /// Создает строку структуры объекта: имена свойств, вложенность и типы.
        /// </summary>
        /// <param name="schema">JSON-массив свойств верхнего уровня</param>
        /// <returns>Строка вида: new { Id = "long", Properties = new { ... } };</returns>
        private static string GetObjectStructureString(JArray schema)
        {
            // For example, [{Name:"Id",Type:"long"}] yields "new {\n    Id = \"long\"\n};".
            var sb = new StringBuilder();
            sb.Append("new {");
            WriteObjectStructureBody(sb, schema, 1);
            sb.Append("\n};");
            return sb.ToString();
        }

        /// <summary>
        /// Пишет тело структуры объекта (свойства и вложенные объекты) в StringBuilder
        /// </summary>
        private static void WriteObjectStructureBody(StringBuilder sb, JArray schema, int indentLevel)
        {
            // Each nesting level adds four spaces of indentation.
            string indent = new string(' ', indentLevel * 4);

            bool first = true;
            foreach (var prop in schema)
            {
                // The comma goes before every entry except the first, so no trailing comma is
                // left.
                if (!first)
                {
                    sb.Append(",");
                }

                first = false;

                var name = prop["Name"]?.Value<string>();
                var type = prop["Type"]?.Value<string>();

                sb.Append($"\n{indent}{name} = ");

                // A Properties value that is not an array is treated as a leaf. A missing Name or
                // Type is written as empty text.
                if (prop["Properties"] != null && prop["Properties"] is JArray nested)
                {
                    sb.Append("new {");
                    WriteObjectStructureBody(sb, nested, indentLevel + 1);
                    sb.Append($"\n{indent}}}");
                }
                else
                {
                    sb.Append($"\"{(type)}\"");
                }
            }
        }
    }
}
