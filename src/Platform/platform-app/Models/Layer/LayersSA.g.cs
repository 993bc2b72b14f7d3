using System.Threading.Tasks;
using SAL.Abstractions;
using SAL.Schema;
using Newtonsoft.Json.Linq;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;

namespace CRUD.Models.Layer
{
    [Command("Layers.GetAll")]
    public class LayerGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public LayerGetAllCommandHandler(ICRUDServiceManager manager) : base(LayerConfig.Value) {  _manager = manager;  }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("Layer") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме");
            return await service.ExecuteAsync("GetAll", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetAll");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
    [Command("Layers.GetList")]
    public class LayerGetListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public LayerGetListCommandHandler(ICRUDServiceManager manager) : base(LayerConfig.Value) {  _manager = manager;  }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("Layer") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме");
            return await service.ExecuteAsync("GetList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
    [Command("Layers.QueryFilter")]
    public class LayerQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public LayerQueryFilterCommandHandler(ICRUDServiceManager manager) : base(LayerConfig.Value) {  _manager = manager;  }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("Layer") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме");
            return await service.ExecuteAsync("QueryFilter", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilter");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
    [Command("Layers.QueryFilterFirst")]
    public class LayerQueryFilterFirstCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public LayerQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(LayerConfig.Value) {  _manager = manager;  }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("Layer") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме");
            return await service.ExecuteAsync("QueryFilterFirst", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterFirst");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
    [Command("Layers.QueryFilterSingle")]
    public class LayerQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public LayerQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(LayerConfig.Value) {  _manager = manager;  }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("Layer") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме");
            return await service.ExecuteAsync("QueryFilterSingle", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterSingle");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
    [Command("Layers.Update")]
    public class LayerUpdateCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public LayerUpdateCommandHandler(ICRUDServiceManager manager) : base(LayerConfig.Value) {  _manager = manager;  }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("Layer") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме");
            return await service.ExecuteAsync("Update", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Update");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
    [Command("Layers.UpdateList")]
    public class LayerUpdateListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public LayerUpdateListCommandHandler(ICRUDServiceManager manager) : base(LayerConfig.Value) {  _manager = manager;  }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("Layer") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме");
            return await service.ExecuteAsync("UpdateList", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "UpdateList");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
    [Command("Layers.Config")]
    public class LayerConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
    {
        private readonly ICRUDServiceManager _manager;
        public LayerConfigCommandHandler(ICRUDServiceManager manager) : base(LayerConfig.Value) {  _manager = manager;  }

        public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
        {
            var service = _manager.GetService("Layer") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Layer' не загружена в рантайме");
            return await service.ExecuteAsync("Config", command);
        }

        public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Config");
        public PropertyConfig[] GetResultSchema(string commandName) => null;
    }
}
