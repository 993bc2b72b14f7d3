/*
 * Exposes server-model operations as raw script commands by forwarding each incoming JSON command
 * to one CRUD service. Every Handle asks the injected manager for the service registered under the
 * name "Server" at call time. If none is found it throws a SALCommandException coded
 * "ModelNotLoaded"; otherwise it awaits that service's ExecuteAsync with a fixed operation name
 * and the command object unchanged. Each schema method uses the same operation name as its Handle,
 * so the argument schema shown for a command comes from _config under the name Handle executes.
 */
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using System.Threading.Tasks;

namespace CRUD.Models.Server
    {
    #region Handlers

    public partial class ServerGetAllCommandHandler
        {
        /// <summary>
        /// The lookup runs on every call, not once at construction, so whatever the manager returns
        /// at that moment is used. commandName and context are ignored, so the operation stays
        /// "GetAll" whatever name the dispatcher passes.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService(nameof(Server))
                ?? throw new SALCommandException(
                    "ModelNotLoaded",
                    "CRUD-модель 'Server' не загружена в рантайме")).ExecuteAsync("GetAll", command);

        /// <summary>
        /// This operation key must match the string Handle passes to ExecuteAsync; if they differ,
        /// the schema shown for the command describes a different operation than the one that runs.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "GetAll");

        /// <summary>
        /// Returns null for every command name, so callers get no declared shape for the returned
        /// JObject.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
        }

    public partial class ServerGetListCommandHandler
        {
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService(nameof(Server))
                ?? throw new SALCommandException(
                    "ModelNotLoaded",
                    "CRUD-модель 'Server' не загружена в рантайме")).ExecuteAsync("GetList", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "GetList");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
        }

    public partial class ServerQueryFilterCommandHandler
        {
        /// <summary>
        /// The command JObject reaches ExecuteAsync untouched; this handler checks none of its
        /// contents, so any argument handling happens in the service.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService(nameof(Server))
                ?? throw new SALCommandException(
                    "ModelNotLoaded",
                    "CRUD-модель 'Server' не загружена в рантайме")).ExecuteAsync("QueryFilter", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "QueryFilter");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
        }

    public partial class ServerQueryFilterFirstCommandHandler
        {
        /// <summary>
        /// Same pattern as QueryFilter; only the operation string differs, and it is the single
        /// thing that tells the service which query variant to run.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService(nameof(Server))
                ?? throw new SALCommandException(
                    "ModelNotLoaded",
                    "CRUD-модель 'Server' не загружена в рантайме")).ExecuteAsync("QueryFilterFirst", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "QueryFilterFirst");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
        }

    public partial class ServerQueryFilterSingleCommandHandler
        {
        /// <summary>
        /// Failure to resolve the service is reported through the exception before ExecuteAsync is
        /// reached, so the service never sees the command in that case.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService(nameof(Server))
                ?? throw new SALCommandException(
                    "ModelNotLoaded",
                    "CRUD-модель 'Server' не загружена в рантайме")).ExecuteAsync("QueryFilterSingle", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "QueryFilterSingle");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
        }

    public partial class ServerUpdateCommandHandler
        {
        /// <summary>
        /// The caller's SALContext is not forwarded, so the service receives only the command
        /// object for this write operation.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService(nameof(Server))
                ?? throw new SALCommandException(
                    "ModelNotLoaded",
                    "CRUD-модель 'Server' не загружена в рантайме")).ExecuteAsync("Update", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "Update");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
        }

    public partial class ServerUpdateListCommandHandler
        {
        /// <summary>
        /// Passes "UpdateList" rather than calling Update per item; the whole command object goes
        /// to the service in one ExecuteAsync call.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService(nameof(Server))
                ?? throw new SALCommandException(
                    "ModelNotLoaded",
                    "CRUD-модель 'Server' не загружена в рантайме")).ExecuteAsync("UpdateList", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "UpdateList");

        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
        }

    public partial class ServerConfigCommandHandler
        {
        /// <summary>
        /// Forwards to the service's "Config" operation, which is separate from the
        /// ServerConfig.Value each handler's base receives at construction.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
            => await (_manager.GetService(nameof(Server))
                ?? throw new SALCommandException(
                    "ModelNotLoaded",
                    "CRUD-модель 'Server' не загружена в рантайме")).ExecuteAsync("Config", command);

        public PropertyConfig[] GetCommandSchema(string commandName)
            => CommandSchemas.Of(_config, "Config");

        /// <summary>
        /// As with the other handlers, no result schema is declared for this command.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName)
            => null;
        }

    #endregion
    }
