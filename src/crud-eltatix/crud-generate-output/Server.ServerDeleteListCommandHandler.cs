/*
 * Forwards the Servers.DeleteList command to the "Server" model's runtime service and returns its
 * result. The command and result schemas come from the shared model configuration under the action
 * name "DeleteList", which must match the name sent to the service.
 */
#pragma warning disable

namespace CRUD.Models.Server;

using System.Threading.Tasks;

using CRUD.Core.Definitions;
using CRUD.Core.Implementations.Validation;
using CRUD.Core.Syntax.Common;

using Newtonsoft.Json.Linq;

using SAL.Abstractions;
using SAL.Schema;

/// <summary>
/// Command handler, имя команды: DeleteList. Путь: Servers.DeleteList.
/// </summary>
[Command("Servers.DeleteList")]
public class ServerDeleteListCommandHandler : BaseModelValidation, IRawCommandHandler, ICommandSchemaProvider
{
    private readonly ICRUDServiceManager _manager;

    /// <summary>
    /// Создаёт новый экземпляр класса <see cref="ServerDeleteListCommandHandler"/>.
    /// </summary>
    public ServerDeleteListCommandHandler (
        ICRUDServiceManager manager)
        : base(ServerConfig.Value)
    {
        _manager = manager;
    }
    /// <inheritdoc/>
    public async Task<JObject> Handle(string commandName, JObject command, SALContext context)
    {
        // If the "Server" service has not been loaded, the command fails with ModelNotLoaded
        // instead of a null dereference.
        var svc = _manager.GetService("Server") ?? throw new SALCommandException("ModelNotLoaded", "CRUD-модель 'Server' не загружена в рантайме");
        // The action name is fixed to "DeleteList", whatever commandName holds.
        return await svc.ExecuteAsync("DeleteList", command);
    }

    /// <inheritdoc/>
    public PropertyConfig[] GetCommandSchema(string commandName) => CommandSchemas.Of(_config, "DeleteList");

    /// <inheritdoc/>
    public PropertyConfig[] GetResultSchema(string commandName) => null;
}
