/*
 * Turns a process type name into text shaped like a C# anonymous-object initializer, which
 * describes that process's init object. The stages run as a chain through GetNextStage. Start
 * leads to CommandDTOGet, which sends the type name to the back-end command and stores the
 * returned schema array in Context.CommandDTO. PrepareData then renders that schema into
 * Context.InitObjectStructure, and Success returns it. PrepareData depends on CommandDTO being
 * filled by the stage before it.
 */
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    using System.Linq;
    using Newtonsoft.Json;
    using ELTATIX.Common.Definitions.Process;
    using ELTATIX.Common.Definitions.Stages.Definitions;

    public class SystemWFMProcessGetInitObjectStructureInitObject
    {
        public string ProcessTypeName { get; set; }
    }

    public class SystemWFMProcessGetInitObjectStructureContext
    {
        public JArray CommandDTO { get; set; }
        public string InitObjectStructure { get; set; }
    }

    public class SystemWFMProcessGetInitObjectStructureProcessResult
    {
        public string InitObjectStructure { get; set; }
    }

    [Process("System.WFM.Process.GetInitObjectStructure")]
    public class SystemWFMProcessGetInitObjectStructure
        : BaseTypedProcess<SystemWFMProcessGetInitObjectStructureInitObject, SystemWFMProcessGetInitObjectStructureContext, SystemWFMProcessGetInitObjectStructureProcessResult>, IProcessScript
    {
        public SystemWFMProcessGetInitObjectStructure(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "system";

        public StartDefinition Start()
        {
            StartDefinition start = new StartDefinition("Start")
            {
                GetNextStage = () => () => this.CommandDTOGet(),
            };

            return start;
        }

        public EndDefinition Failed()
        {
            EndDefinition end = new EndDefinition("Failed")
            {
                GetData = (stage) => this.FailedResult(Error),
            };

            return end;
        }

        public EndDefinition Success()
        {
            EndDefinition end = new EndDefinition("Success")
            {
                GetData = (stage) => this.SuccessResult(new SystemWFMProcessGetInitObjectStructureProcessResult()
                {
                    InitObjectStructure = this.Context.InitObjectStructure
                })
            };

            return end;
        }

        public CommandDefinition CommandDTOGet()
        {
            CommandDefinition command = new CommandDefinition("CommandDTOGet", "WFM.Back.ProcessAssembly.GetDTO")
            {
                GetData = (stage) => new
                {
                    processTypeName = this.InitObject.ProcessTypeName,
                 },
                GetNextStage = () =>
                {
                    // This is the handoff between the two stages: the schema returned under
                    // "CommandDTO" is kept in the context for PrepareData to read.
                    this.Context.CommandDTO = (JArray)this.Result[nameof(this.Context.CommandDTO)];
                    return () => this.PrepareData();
                }
            };

            return command;
        }

        public TransformDefinition PrepareData()
        {
            TransformDefinition transform = new TransformDefinition("Подготавливаем данные")
            {
                GetNextStage = () =>
                {
                    JArray schema = this.Context.CommandDTO;
                    var sb = new System.Text.StringBuilder();
                    // The outer braces wrap the recursive output, so an empty schema yields "new
                    // {\n};".
                    sb.Append("new {");
                    GenerateClassFromSchema(sb, schema, 1);
                    sb.Append("\n};");
                    this.Context.InitObjectStructure = sb.ToString();
                    return () => this.Success();
                },
            };

            return transform;
        }
        
        
        /// <summary>
        /// Appends one line per schema item, indented four spaces per level. Each item ends up as
        /// either a quoted Type or a nested "new { ... }" block. For
        /// [{Name:"A",Type:"string"},{Name:"B",Properties:[{Name:"C",Type:"int"}]}] at level 1, it
        /// appends "\n    A = \"string\",\n    B = new {\n        C = \"int\"\n    }".
        /// </summary>
        internal static void GenerateClassFromSchema(System.Text.StringBuilder sb, JArray schema, int indentLevel)
        {
            var indent = new string(' ', indentLevel * 4);

            bool isFirst = true;
            foreach (var item in schema)
            {
                // A comma goes before every item except the first, so no trailing comma is left.
                if (!isFirst)
                    sb.Append(',');
                isFirst = false;
                // A missing Name or Type becomes null, and interpolation writes it as empty text.
                var name = item["Name"]?.Value<string>();
                var type = item["Type"]?.Value<string>();

                sb.Append($"\n{indent}{name} = ");

                // An item whose Properties is an array recurses one level deeper, and its closing
                // brace lines up with the item's own indent.
                if (item["Properties"] is JArray properties)
                {
                    sb.Append("new {");
                    GenerateClassFromSchema(sb, properties, indentLevel + 1);
                    sb.Append($"\n{indent}}}");
                }
                else
                {
                    sb.Append($"\"{type}\"");
                }
            }
        }
    }
}
