// Stand-in for the process engine's back end (WFM.Back.*, WFM.StartKeys.*), answered from what this host has loaded:
// WFM.Back.ProcessAssembly.GetDTO describes a process's InitObject, result and errors (its <Process>Errors constants)
// as property configs; WFM.Back.ProcessAssembly.GetModels lists the loaded processes' names; WFM.StartKeys.Purge forgets the
// keys of runs that ended more than the given hours ago (the host keeps one a run, from its start to its purge).
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using ELTATIX.Common.Definitions.Process;
using Hub.Host;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace Hub.Services
{
    public sealed class ProcessAssembly : IHostService
    {
        private readonly HubHost _host;

        public ProcessAssembly(HubHost host)
        {
            _host = host;
            host.Engine.Ended += (run, outcome) => StartKeys[run.Id] = new JObject
            {
                ["ProcessId"] = run.Id,
                ["Process"] = run.Name,
                ["Success"] = outcome.Success,
                ["EndedAt"] = DateTime.UtcNow
            };
        }

        /// <summary>The keys of ended runs, by process id.</summary>
        public ConcurrentDictionary<long, JObject> StartKeys { get; } = new();

        public Type Process(JObject request)
        {
            var name = request.Text("ProcessName", "processTypeName");
            if (string.IsNullOrEmpty(name)) throw new SALCommandException("ValidationFailed", "Не задан процесс");
            return _host.Engine.Processes.TryGetValue(name, out var type) ? type
                : _host.Engine.Processes.Values.FirstOrDefault(t => t.Name == name || t.FullName == name)
                  ?? throw new SALCommandException("ProcessNotFound", $"Процесс '{name}' не найден");
        }

        // A null init object: the process is made only to read its types, so its InitObject rules are not checked.
        private static ProcessBase Instance(Type type) => (ProcessBase)Activator.CreateInstance(type, JValue.CreateNull(), new JObject());

        public JObject Dto(JObject request)
        {
            var type = Process(request);
            var process = Instance(type);
            var errors = type.Assembly.GetTypes().FirstOrDefault(t => t.Name == type.Name + "Errors" && t.Namespace == type.Namespace);
            return new JObject
            {
                ["CommandDTO"] = Properties(process.InitObjectType, 0),
                ["ResultDTO"] = Properties(process.ResultType, 0),
                ["ErrorsDTO"] = new JArray((errors?.GetFields(BindingFlags.Public | BindingFlags.Static) ?? []).Where(f => f.IsLiteral).Select(f => new JObject
                {
                    ["Code"] = (string)f.GetRawConstantValue(),
                    ["Description"] = f.GetCustomAttribute<DescriptionAttribute>()?.Description
                }))
            };
        }

        public JObject Models() => new()
        {
            ["Models"] = new JArray(_host.Engine.Processes.Keys.Order().Select(name => new JObject { ["Name"] = name }))
        };

        public JObject Purge(JObject request)
        {
            var hours = (double?)request.Pick("olderThanHours") ?? 24;
            var before = DateTime.UtcNow.AddHours(-hours);
            long purged = 0;
            foreach (var key in StartKeys.Values.Where(k => (DateTime)k["EndedAt"] < before).ToList())
                if (StartKeys.TryRemove((long)key["ProcessId"], out _)) purged++;
            return new JObject { ["Purged"] = purged };
        }

        /// <summary>A type's public properties as property configs: name, type, required, and nested properties of the project's own classes.</summary>
        private static JArray Properties(Type type, int depth)
        {
            var list = new JArray();
            if (type == null || depth > 4 || !Own(type)) return list;
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0))
            {
                var item = new JObject { ["Name"] = property.Name, ["Type"] = TypeName(property.PropertyType) };
                if (property.GetCustomAttribute<RequiredAttribute>() != null) item["IsRequired"] = true;
                var inner = property.PropertyType.IsArray ? property.PropertyType.GetElementType() : property.PropertyType.IsGenericType ? property.PropertyType.GetGenericArguments()[0] : property.PropertyType;
                if (Own(inner) && inner != type) item["Properties"] = Properties(inner, depth + 1);
                list.Add(item);
            }
            return list;
        }

        private static bool Own(Type type) => type.IsClass && type != typeof(string) && type.Namespace != null && !type.Namespace.StartsWith("System") && !type.Namespace.StartsWith("Newtonsoft");

        private static string TypeName(Type type)
        {
            if (type == null) return null;
            if (Nullable.GetUnderlyingType(type) is { } inner) return TypeName(inner) + "?";
            if (type.IsArray) return TypeName(type.GetElementType()) + "[]";
            if (type.IsGenericType) return type.Name[..type.Name.IndexOf('`')] + "<" + string.Join(", ", type.GetGenericArguments().Select(TypeName)) + ">";
            return Type.GetTypeCode(type) switch
            {
                TypeCode.String => "string",
                TypeCode.Int64 => "long",
                TypeCode.Int32 => "int",
                TypeCode.Boolean => "bool",
                TypeCode.Double => "double",
                TypeCode.Decimal => "decimal",
                _ => type.Name
            };
        }
    }

    [Command("WFM.Back.ProcessAssembly.GetDTO", Exposure.Internal)]
    [Command("WFM.Back.ProcessAssembly.GetModels", Exposure.Internal)]
    [Command("WFM.StartKeys.Purge", Exposure.Internal)]
    public class ProcessAssemblyCommands : IRawCommandHandler
    {
        private readonly ProcessAssembly _assembly;

        public ProcessAssemblyCommands(ProcessAssembly assembly) => _assembly = assembly;

        public Task<JObject> Handle(string commandName, JObject command, SALContext context) => Task.FromResult(commandName switch
        {
            "WFM.Back.ProcessAssembly.GetDTO" => _assembly.Dto(command),
            "WFM.Back.ProcessAssembly.GetModels" => _assembly.Models(),
            "WFM.StartKeys.Purge" => _assembly.Purge(command),
            _ => throw new SALCommandException("CommandNotFound", $"Команда '{commandName}' не обслуживается")
        });
    }
}
