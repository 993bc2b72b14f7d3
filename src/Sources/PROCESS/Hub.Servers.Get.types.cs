using System.ComponentModel;

using Newtonsoft.Json.Linq;

using CRUD.Core.Contract;

using CRUD.Models.Server;


namespace ELTATIX.Sources.PROCESS;

public class HubServersGetInitObject
{
    // Сервер
    public long Id { get; set; }
}

/// <summary>
/// AgentInfo is untyped JSON; this class does not fix its keys.
/// </summary>
public class HubServersGetContext
{
    // Сервер
    public ServerEntity Server { get; set; }

    // Онлайн ли агент
    public bool AgentOnline { get; set; }

    // Что агент знает о себе сам (версия, объекты)
    public JObject AgentInfo { get; set; }
}

public class HubServersGetProcessResult
{
    // Сервер
    public JObject Server { get; set; }
}

/// <summary>
/// The constant's value equals its name, and the Description attribute holds the readable text.
/// </summary>
public class HubServersGetErrors
{
    // Сервера нет — удалён или ссылка устарела
    [Description("Сервера нет — удалён или ссылка устарела")]
    public const string ServerNotFound = "ServerNotFound";
}
