/*
 * Exposes nine SAL commands for the Contour model, each a thin handler class that forwards the
 * incoming JSON command to the CRUD service registered under the name "Contour". A handler's
 * Handle looks that service up through the injected ICRUDServiceManager on each call. It throws a
 * SALCommandException with code ModelNotLoaded when the lookup yields null; otherwise it awaits
 * ExecuteAsync with a fixed operation name equal to the suffix of its command attribute and
 * returns the service's JObject unchanged. Schema requests are answered from the configuration
 * held by the base class, keyed by the same operation name, while the result schema is left null.
 * Handlers share no state beyond the manager instance each is given.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace CRUD.Models.Contour
{
    /// <summary>
    /// Binds the SAL command Contours.Get to the service operation Get. The attribute string and
    /// the operation literals in Handle and GetCommandSchema are written out separately, so
    /// changing one without the others would make dispatch and the advertised schema disagree.
    /// </summary>
    [SAL.Abstractions.Command("Contours.Get")]
    public class ContourGetCommandHandler : BaseModelValidation, SAL.Abstractions.IRawCommandHandler, SAL.Schema.ICommandSchemaProvider
    {
        /// <summary>
        /// Kept for the handler's lifetime; the Contour service itself is not cached here but
        /// fetched from this manager on every request.
        /// </summary>
        private readonly ICRUDServiceManager _manager;

        /// <summary>
        /// The base class is built from ContourConfig.Value, and the _config read by
        /// GetCommandSchema is inherited from that base.
        /// </summary>
        public ContourGetCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
        {
            this._manager = manager;
        }
        
        public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
        {
            // The throw expression fires only when GetService returns null, so ExecuteAsync is
            // never reached for a missing model and the caller gets code ModelNotLoaded rather
            // than a NullReferenceException. Because the lookup runs per call, a model that
            // becomes available after this handler was constructed is still found.
            return await (_manager.GetService("Contour") ?? throw new SAL.Abstractions.SALCommandException("ModelNotLoaded",
                "CRUD-модель 'Contour' не загружена в рантайме", null, null))
                .ExecuteAsync("Get", command);
        }

        /// <summary>
        /// Describes accepted input by asking CommandSchemas for the Get operation of the
        /// configuration, the same operation name Handle executes.
        /// </summary>
        public SAL.Schema.PropertyConfig[] GetCommandSchema(string commandName)
            => CRUD.Core.Syntax.Common.CommandSchemas.Of(_config, "Get");

        /// <summary>
        /// No result schema is declared for this command, so schema consumers receive null.
        /// </summary>
        public SAL.Schema.PropertyConfig[] GetResultSchema(string commandName) => null;

    }

    /// <summary>
    /// Same forwarding pattern as Contours.Get, but the operation name passed through is GetAll in
    /// both Handle and the schema lookup.
    /// </summary>
    [SAL.Abstractions.Command("Contours.GetAll")]
    public class ContourGetAllCommandHandler : BaseModelValidation, SAL.Abstractions.IRawCommandHandler, SAL.Schema.ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ContourGetAllCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
        {
            this._manager = manager;
        }
        
        public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
        {
            // Identical lookup and null guard as the Get handler; only the operation string
            // differs.
            return await (_manager.GetService("Contour") ?? throw new SAL.Abstractions.SALCommandException("ModelNotLoaded",
                "CRUD-модель 'Contour' не загружена в рантайме", null, null))
                .ExecuteAsync("GetAll", command);
        }

        /// <summary>
        /// Keyed by GetAll so the described input matches the operation executed above.
        /// </summary>
        public SAL.Schema.PropertyConfig[] GetCommandSchema(string commandName)
            => CRUD.Core.Syntax.Common.CommandSchemas.Of(_config, "GetAll");

        public SAL.Schema.PropertyConfig[] GetResultSchema(string commandName) => null;

    }

    /// <summary>
    /// Forwards Contours.GetList to the service operation GetList; the command JObject is passed as
    /// received, without reshaping.
    /// </summary>
    [SAL.Abstractions.Command("Contours.GetList")]
    public class ContourGetListCommandHandler : BaseModelValidation, SAL.Abstractions.IRawCommandHandler, SAL.Schema.ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ContourGetListCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
        {
            this._manager = manager;
        }
        
        public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
        {
            // Missing model surfaces as ModelNotLoaded before any GetList work starts.
            return await (_manager.GetService("Contour") ?? throw new SAL.Abstractions.SALCommandException("ModelNotLoaded",
                "CRUD-модель 'Contour' не загружена в рантайме", null, null))
                .ExecuteAsync("GetList", command);
        }

        public SAL.Schema.PropertyConfig[] GetCommandSchema(string commandName)
            => CRUD.Core.Syntax.Common.CommandSchemas.Of(_config, "GetList");

        public SAL.Schema.PropertyConfig[] GetResultSchema(string commandName) => null;

    }

    /// <summary>
    /// Forwards Contours.QueryFilter to the operation QueryFilter; filtering itself happens inside
    /// the service, not in this handler.
    /// </summary>
    [SAL.Abstractions.Command("Contours.QueryFilter")]
    public class ContourQueryFilterCommandHandler : BaseModelValidation, SAL.Abstractions.IRawCommandHandler, SAL.Schema.ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ContourQueryFilterCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
        {
            this._manager = manager;
        }
        
        public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
        {
            // The raw command is handed over whole, so any filter fields it carries reach the
            // service unchanged.
            return await (_manager.GetService("Contour") ?? throw new SAL.Abstractions.SALCommandException("ModelNotLoaded",
                "CRUD-модель 'Contour' не загружена в рантайме", null, null))
                .ExecuteAsync("QueryFilter", command);
        }

        /// <summary>
        /// Input schema for QueryFilter comes from the same configuration the other handlers use.
        /// </summary>
        public SAL.Schema.PropertyConfig[] GetCommandSchema(string commandName)
            => CRUD.Core.Syntax.Common.CommandSchemas.Of(_config, "QueryFilter");

        public SAL.Schema.PropertyConfig[] GetResultSchema(string commandName) => null;

    }

    /// <summary>
    /// Forwards Contours.QueryFilterFirst to the operation QueryFilterFirst, with the same lookup
    /// and error path as its siblings.
    /// </summary>
    [SAL.Abstractions.Command("Contours.QueryFilterFirst")]
    public class ContourQueryFilterFirstCommandHandler : BaseModelValidation, SAL.Abstractions.IRawCommandHandler, SAL.Schema.ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ContourQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
        {
            this._manager = manager;
        }
        
        public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
        {
            return await (_manager.GetService("Contour") ?? throw new SAL.Abstractions.SALCommandException("ModelNotLoaded",
                "CRUD-модель 'Contour' не загружена в рантайме", null, null))
                .ExecuteAsync("QueryFilterFirst", command);
        }

        /// <summary>
        /// Schema key QueryFilterFirst must stay in step with the string passed to ExecuteAsync
        /// above.
        /// </summary>
        public SAL.Schema.PropertyConfig[] GetCommandSchema(string commandName)
            => CRUD.Core.Syntax.Common.CommandSchemas.Of(_config, "QueryFilterFirst");

        public SAL.Schema.PropertyConfig[] GetResultSchema(string commandName) => null;

    }

    /// <summary>
    /// Forwards Contours.QueryFilterSingle to the operation QueryFilterSingle; what the service
    /// does with zero or several matches is decided there, not here.
    /// </summary>
    [SAL.Abstractions.Command("Contours.QueryFilterSingle")]
    public class ContourQueryFilterSingleCommandHandler : BaseModelValidation, SAL.Abstractions.IRawCommandHandler, SAL.Schema.ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ContourQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
        {
            this._manager = manager;
        }
        
        public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
        {
            // Same per-call service lookup; a null result raises ModelNotLoaded.
            return await (_manager.GetService("Contour") ?? throw new SAL.Abstractions.SALCommandException("ModelNotLoaded",
                "CRUD-модель 'Contour' не загружена в рантайме", null, null))
                .ExecuteAsync("QueryFilterSingle", command);
        }

        public SAL.Schema.PropertyConfig[] GetCommandSchema(string commandName)
            => CRUD.Core.Syntax.Common.CommandSchemas.Of(_config, "QueryFilterSingle");

        public SAL.Schema.PropertyConfig[] GetResultSchema(string commandName) => null;

    }

    /// <summary>
    /// Forwards Contours.Update to the operation Update; the handler performs no checks of its own
    /// on the payload before handing it on.
    /// </summary>
    [SAL.Abstractions.Command("Contours.Update")]
    public class ContourUpdateCommandHandler : BaseModelValidation, SAL.Abstractions.IRawCommandHandler, SAL.Schema.ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ContourUpdateCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
        {
            this._manager = manager;
        }
        
        public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
        {
            // The service's JObject is returned as is, so whatever Update reports becomes the
            // command result.
            return await (_manager.GetService("Contour") ?? throw new SAL.Abstractions.SALCommandException("ModelNotLoaded",
                "CRUD-модель 'Contour' не загружена в рантайме", null, null))
                .ExecuteAsync("Update", command);
        }

        public SAL.Schema.PropertyConfig[] GetCommandSchema(string commandName)
            => CRUD.Core.Syntax.Common.CommandSchemas.Of(_config, "Update");

        public SAL.Schema.PropertyConfig[] GetResultSchema(string commandName) => null;

    }

    /// <summary>
    /// Forwards Contours.UpdateList to the operation UpdateList, sharing the lookup and error path
    /// of the single Update handler.
    /// </summary>
    [SAL.Abstractions.Command("Contours.UpdateList")]
    public class ContourUpdateListCommandHandler : BaseModelValidation, SAL.Abstractions.IRawCommandHandler, SAL.Schema.ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ContourUpdateListCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
        {
            this._manager = manager;
        }
        
        public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
        {
            return await (_manager.GetService("Contour") ?? throw new SAL.Abstractions.SALCommandException("ModelNotLoaded",
                "CRUD-модель 'Contour' не загружена в рантайме", null, null))
                .ExecuteAsync("UpdateList", command);
        }

        /// <summary>
        /// Schema key UpdateList matches the operation executed in Handle.
        /// </summary>
        public SAL.Schema.PropertyConfig[] GetCommandSchema(string commandName)
            => CRUD.Core.Syntax.Common.CommandSchemas.Of(_config, "UpdateList");

        public SAL.Schema.PropertyConfig[] GetResultSchema(string commandName) => null;

    }

    /// <summary>
    /// Forwards Contours.Config to an operation named Config through the same ExecuteAsync used for
    /// data operations, so configuration requests also fail with ModelNotLoaded when the model is
    /// absent.
    /// </summary>
    [SAL.Abstractions.Command("Contours.Config")]
    public class ContourConfigCommandHandler : BaseModelValidation, SAL.Abstractions.IRawCommandHandler, SAL.Schema.ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ContourConfigCommandHandler(ICRUDServiceManager manager) : base(ContourConfig.Value)
        {
            this._manager = manager;
        }
        
        public async Task<JObject> Handle(string commandName, JObject command, SAL.Abstractions.SALContext context)
        {
            return await (_manager.GetService("Contour") ?? throw new SAL.Abstractions.SALCommandException("ModelNotLoaded",
                "CRUD-модель 'Contour' не загружена в рантайме", null, null))
                .ExecuteAsync("Config", command);
        }

        /// <summary>
        /// The command schema for Config is drawn from the same inherited configuration the other
        /// handlers read.
        /// </summary>
        public SAL.Schema.PropertyConfig[] GetCommandSchema(string commandName)
            => CRUD.Core.Syntax.Common.CommandSchemas.Of(_config, "Config");

        /// <summary>
        /// As with every handler here, no result schema is provided.
        /// </summary>
        public SAL.Schema.PropertyConfig[] GetResultSchema(string commandName) => null;

    }

}
