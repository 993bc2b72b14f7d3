// Stand-in for the platform's observer of live adapters (Observer.*): Observer.Adapters.CommandValidate checks a
// command's data against the schema of the handler this program has registered for it (a front handler's CommandDto,
// or a CRUD handler's command schema), and says which kind of adapter serves it.
using Autofac;
using Hub.Host;
using Newtonsoft.Json.Linq;
using ProcessHandler.Core.Implementations.Front;
using SAL.Abstractions;
using SAL.Schema;

namespace Hub.Services
{
    [Command("Observer.Adapters.CommandValidate", Exposure.Internal)]
    public class ObserverCommandValidate : IRawCommandHandler
    {
        private readonly HubHost _host;
        private readonly ILifetimeScope _scope;

        public ObserverCommandValidate(HubHost host, ILifetimeScope scope)
        {
            _host = host;
            _scope = scope;
        }

        public Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var name = command.Text("Command");
            if (string.IsNullOrEmpty(name) || !_host.Handlers.TryGetValue(name, out var type))
                throw new SALCommandException("CommandNotFound", $"Команда '{name}' не зарегистрирована");
            var handler = _scope.Resolve(type);
            var (adapter, schema) = handler switch
            {
                BaseFrontHandler front => ("front", front.Config?.CommandDto),
                ICommandSchemaProvider crud => ("crud", crud.GetCommandSchema(name)),
                _ => ("raw", null)
            };
            var errors = new JArray();
            if ((bool?)command.Pick("Front") == true && adapter != "front")
                errors.Add($"Команда '{name}' не фронтовая ({adapter})");
            try
            {
                SchemaValidation.Validate(schema, command.Pick("Data") as JObject ?? new JObject());
            }
            catch (SALCommandException e)
            {
                errors.Add(e.Message);
            }
            return Task.FromResult(new JObject { ["Command"] = name, ["AdapterType"] = adapter, ["Valid"] = errors.Count == 0, ["Errors"] = errors });
        }
    }
}
