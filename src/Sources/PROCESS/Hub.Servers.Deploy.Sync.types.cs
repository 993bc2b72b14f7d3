using Newtonsoft.Json.Linq;

using CRUD.Core.Contract;

using CRUD.Models.ServerOperation;


namespace ELTATIX.Sources.PROCESS;

public class HubServersDeploySyncInitObject
{
    // Сервер
    public long ServerId { get; set; }

    // Ref шаблона
    public string? Ref { get; set; }
}

/// <summary>
/// Per-run state. Ref is non-nullable here while the init object's Ref is optional, so it has to be
/// filled in before the context is used.
/// </summary>
public class HubServersDeploySyncContext
{
    // Сервер
    public CRUD.Models.Server.ServerEntity Server { get; set; }

    // Репозиторий шаблона
    public CRUD.Models.AdapterRepository.AdapterRepositoryEntity Repository { get; set; }

    // Ref шаблона
    public string Ref { get; set; }

    // Операция журнала
    public long OperationId { get; set; }

    // Имя лога
    public string LogName { get; set; }

    // Хеш синхронизированного коммита шаблона
    public string Commit { get; set; }
}

/// <summary>
/// Same three fields, names and types as in the context.
/// </summary>
public class HubServersDeploySyncProcessResult
{
    // Операция
    public long OperationId { get; set; }

    // Имя лога
    public string LogName { get; set; }

    // Хеш коммита
    public string Commit { get; set; }
}

public class HubServersDeploySyncErrors
{
}
