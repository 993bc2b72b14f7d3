/*
 * Declares the server model description: table hub.servers, a long key named Id, five properties
 * of which only Name and Address are required, and the handler names enabled for the model.
 */
namespace CRUD.Server
{   
    using SAL.CRUD.Core.Settings;
    
    public static class ServerConfig
    {
        /// <summary>
        /// ServerRepository passes this instance to its base constructor. The property names here
        /// are the same JSON keys that the repository reads and writes.
        /// </summary>
        public static readonly ModelConfig Value = new ModelConfig { Name = "Server", Table = "hub.servers", ServiceType = "Servers", KeyName = "Id", KeyType = "long", Type = "DapperSimple", Properties = new SAL.API.Schema.PropertyConfig[] { new SAL.API.Schema.PropertyConfig { Name = "Name", Type = "string", IsRequired = true }, new SAL.API.Schema.PropertyConfig { Name = "Address", Type = "string", IsRequired = true }, new SAL.API.Schema.PropertyConfig { Name = "Description", Type = "string" }, new SAL.API.Schema.PropertyConfig { Name = "CreatedAt", Type = "DateTime?" }, new SAL.API.Schema.PropertyConfig { Name = "UpdatedAt", Type = "DateTime?" } }, Handlers = new[] { "Add", "AddList", "Delete", "DeleteAll", "DeleteList", "Get", "GetAll", "GetList", "QueryFilter", "QueryFilterFirst", "QueryFilterSingle", "Update", "UpdateList", "Config" } };
    }
}
