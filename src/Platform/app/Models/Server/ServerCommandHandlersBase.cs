/*
 * Binds each server command handler to a public command name and supplies its dependencies. Each
 * Command attribute gives a class a name of the form "Servers.<Operation>" with Exposure.Script.
 * Each class's base BaseModelValidation receives ServerConfig.Value, and its constructor keeps the
 * injected ICRUDServiceManager so that Handle can query it on every call. The "<Operation>" part
 * of each name is the same string the matching Handle passes to ExecuteAsync.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using SAL.Abstractions;
using SAL.Schema;

namespace CRUD.Models.Server
{
    #region Handlers

    [Command("Servers.GetAll", Exposure.Script)]
    public partial class ServerGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        /// <summary>
        /// Set once in the constructor and only read afterwards; Handle uses it to resolve the
        /// "Server" service each time it runs.
        /// </summary>
        private readonly ICRUDServiceManager _manager;

        /// <summary>
        /// All eight handler classes pass the same ServerConfig.Value to their base, so they share
        /// one model configuration source regardless of which command they serve.
        /// </summary>
        public ServerGetAllCommandHandler(ICRUDServiceManager manager)
            : base(ServerConfig.Value)
        {
            // Only the manager is stored; the service itself is not resolved here, so constructing
            // the handler does not require the model to be loaded yet.
            _manager = manager;
        }
    }

    [Command("Servers.GetList", Exposure.Script)]
    public partial class ServerGetListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ServerGetListCommandHandler(ICRUDServiceManager manager)
            : base(ServerConfig.Value)
        {
            _manager = manager;
        }
    }

    [Command("Servers.QueryFilter", Exposure.Script)]
    public partial class ServerQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ServerQueryFilterCommandHandler(ICRUDServiceManager manager)
            : base(ServerConfig.Value)
        {
            _manager = manager;
        }
    }

    [Command("Servers.QueryFilterFirst", Exposure.Script)]
    public partial class ServerQueryFilterFirstCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ServerQueryFilterFirstCommandHandler(ICRUDServiceManager manager)
            : base(ServerConfig.Value)
        {
            _manager = manager;
        }
    }

    [Command("Servers.QueryFilterSingle", Exposure.Script)]
    public partial class ServerQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ServerQueryFilterSingleCommandHandler(ICRUDServiceManager manager)
            : base(ServerConfig.Value)
        {
            _manager = manager;
        }
    }

    [Command("Servers.Update", Exposure.Script)]
    public partial class ServerUpdateCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        /// <summary>
        /// The name "Servers.Update" routes here. Construction does no work beyond storing the
        /// manager; the update runs only when Handle is called.
        /// </summary>
        public ServerUpdateCommandHandler(ICRUDServiceManager manager)
            : base(ServerConfig.Value)
        {
            _manager = manager;
        }
    }

    [Command("Servers.UpdateList", Exposure.Script)]
    public partial class ServerUpdateListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ServerUpdateListCommandHandler(ICRUDServiceManager manager)
            : base(ServerConfig.Value)
        {
            _manager = manager;
        }
    }

    [Command("Servers.Config", Exposure.Script)]
    public partial class ServerConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        /// <summary>
        /// "Servers.Config" shares its base configuration with the other handlers. Its Handle
        /// forwards to the service's "Config" operation instead of reading ServerConfig.Value
        /// itself.
        /// </summary>
        public ServerConfigCommandHandler(ICRUDServiceManager manager)
            : base(ServerConfig.Value)
        {
            _manager = manager;
        }
    }

    #endregion
    }
