using System.Threading.Tasks;
using CRUD.Core.Syntax.Common;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;

namespace CRUD.Models.Event;


[Command("Events.GetAll", Exposure.Fullrights)]
public class EventGetAllCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public EventGetAllCommandHandler(ICRUDServiceManager manager) : base(EventConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("Event")
                      ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме");
        return await service.ExecuteAsync("GetAll", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetAll");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

[Command("Events.GetList", Exposure.Fullrights)]
public class EventGetListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public EventGetListCommandHandler(ICRUDServiceManager manager) : base(EventConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("Event")
                      ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме");
        return await service.ExecuteAsync("GetList", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "GetList");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

[Command("Events.QueryFilter", Exposure.Fullrights)]
public class EventQueryFilterCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public EventQueryFilterCommandHandler(ICRUDServiceManager manager) : base(EventConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("Event")
                      ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме");
        return await service.ExecuteAsync("QueryFilter", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilter");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

[Command("Events.QueryFilterFirst", Exposure.Fullrights)]
public class EventQueryFilterFirstCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public EventQueryFilterFirstCommandHandler(ICRUDServiceManager manager) : base(EventConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("Event")
                      ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме");
        return await service.ExecuteAsync("QueryFilterFirst", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterFirst");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

[Command("Events.QueryFilterSingle", Exposure.Fullrights)]
public class EventQueryFilterSingleCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public EventQueryFilterSingleCommandHandler(ICRUDServiceManager manager) : base(EventConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("Event")
                      ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме");
        return await service.ExecuteAsync("QueryFilterSingle", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "QueryFilterSingle");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

[Command("Events.Update", Exposure.Fullrights)]
public class EventUpdateCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public EventUpdateCommandHandler(ICRUDServiceManager manager) : base(EventConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("Event")
                      ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме");
        return await service.ExecuteAsync("Update", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Update");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

[Command("Events.UpdateList", Exposure.Fullrights)]
public class EventUpdateListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public EventUpdateListCommandHandler(ICRUDServiceManager manager) : base(EventConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("Event")
                      ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме");
        return await service.ExecuteAsync("UpdateList", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "UpdateList");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}

[Command("Events.Config", Exposure.Fullrights)]
public class EventConfigCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    public EventConfigCommandHandler(ICRUDServiceManager manager) : base(EventConfig.Value)
    {
        _manager = manager;
    }

    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        var service = _manager.GetService("Event")
                      ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Event' не загружена в рантайме");
        return await service.ExecuteAsync("Config", command);
    }

    public PropertyConfig[]? GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "Config");

    public PropertyConfig[]? GetResultSchema(string commandName) => null;
}
