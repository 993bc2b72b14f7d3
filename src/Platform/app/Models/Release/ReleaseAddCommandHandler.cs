/*
 * Two command handlers pass the "Releases.Add" and "Releases.AddList" commands, unchanged, to the
 * service the manager holds under "Release", and return that service's result. Each handler also
 * reports its parameter schema, built from the configuration given to the base class, and reports
 * no result schema. When no such service is found, the call throws a SALCommandException with code
 * ModelNotLoaded instead of dereferencing null.
 */
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using System.Threading.Tasks;

namespace CRUD.Models.Release
{
    [Command("Releases.Add")]
    public class ReleaseAddCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ReleaseAddCommandHandler(ICRUDServiceManager manager): base(ReleaseConfig.Value)
        {
            _manager = manager;
        }

        /// <summary>
        /// The service is looked up on every call rather than stored in the constructor, so each
        /// call uses whatever the manager holds at that moment; the action name "Add" selects the
        /// executor branch.
        /// </summary>
        public async Task<JObject> Handle(string commandName, JObject command, SALContext context) =>
            await (_manager.GetService("Release") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Release' не загружена в рантайме"))
                .ExecuteAsync("Add", command);
        /// <summary>
        /// _config is not declared here, so it comes from the base class, which received
        /// ReleaseConfig.Value in the constructor.
        /// </summary>
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Add");
        /// <summary>
        /// Null means no result schema is declared for this command.
        /// </summary>
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }

    [Command("Releases.AddList")]
    public class ReleaseAddListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;

        public ReleaseAddListCommandHandler(ICRUDServiceManager manager) : base(ReleaseConfig.Value)
        {
            _manager = manager;
        }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context) =>
            await (_manager.GetService("Release") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Release' не загружена в рантайме"))
                .ExecuteAsync("AddList", command);
        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "AddList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}
