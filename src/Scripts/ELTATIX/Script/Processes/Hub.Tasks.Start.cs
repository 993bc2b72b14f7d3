/*
 * Data types for the task-start process: the init object it receives, the context its stages fill,
 * the result it returns and its error codes. The init object names the task and a contour, either
 * an existing ContourId or a Clone description that also needs AdminPubKey, plus repositories to
 * attach at start. The context holds the loaded issue, project, layers, contour and server, the
 * parent link and parent of a task that is a part, the branch, and the branches actually created.
 * The result carries the task id, branch, contour id, ownership flag, password blob and a status.
 */
using CRUD.Models.Contour;
using CRUD.Models.Issue;
using CRUD.Models.IssueLink;
using CRUD.Models.Layer;
using CRUD.Models.Project;
using CRUD.Models.Server;
using Newtonsoft.Json.Linq;
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS;

public class HubTasksStartInitObject
{
    public long IssueId { get; set; }

    /// <summary>
    /// вариант A: контур задачи — существующий
    /// </summary>
    public long? ContourId { get; set; }

    /// <summary>
    /// вариант B: собрать контур-клон ветки
    /// </summary>
    public JObject Clone { get; set; }

    /// <summary>
    /// публичный ключ пароля администратора для клона
    /// </summary>
    public string AdminPubKey { get; set; }

    /// <summary>
    /// репозитории, подключаемые к задаче при старте
    /// </summary>
    public string[] Repositories { get; set; }
}

public class HubTasksStartContext
{
    public IssueEntity Issue { get; set; }

    public ProjectEntity Project { get; set; }

    /// <summary>
    /// слои контура задачи
    /// </summary>
    public long[] LayerIds { get; set; }

    public LayerEntity[] Layers { get; set; }

    /// <summary>
    /// контур задачи — выбранный существующий либо собранный клон
    /// </summary>
    public ContourEntity Contour { get; set; }

    /// <summary>
    /// сервер контура
    /// </summary>
    public ServerEntity Server { get; set; }

    public long ContourId { get; set; }

    public bool ContourOwned { get; set; }

    /// <summary>
    /// данные пароля администратора, зашифрованные ключом AdminPubKey
    /// </summary>
    public string AdminPasswordBlob { get; set; }

    /// <summary>
    /// связь «часть задачи»: у части своей ветки нет — она работает в ветке родителя
    /// </summary>
    public IssueLinkEntity ParentLink { get; set; }

    public IssueEntity Parent { get; set; }

    public string Branch { get; set; }

    /// <summary>
    /// ветки, которые реально создал branches.create
    /// </summary>
    public string[] Created { get; set; }
}

/// <summary>
/// Every field except Status has a context counterpart with the same name and type; the context has
/// no Status field.
/// </summary>
public class HubTasksStartProcessResult
{
    public long IssueId { get; set; }

    public string Branch { get; set; }

    public long ContourId { get; set; }

    public bool ContourOwned { get; set; }

    public string AdminPasswordBlob { get; set; }

    public string Status { get; set; }
}

/// <summary>
/// Each constant's value is the same as its name, and its Description attribute holds a readable
/// explanation of the case.
/// </summary>
public class HubTasksStartErrors
{
    /// <summary>
    /// Hub.Tasks.Repositories.Add also uses this code when its issue read returns EntityNotFound,
    /// so both processes report a missing task the same way.
    /// </summary>
    [Description("Задачи нет — удалена или ссылка устарела")]
    public const string TaskNotFound = "TaskNotFound";

    [Description("Начать можно только открытую задачу")]
    public const string TaskNotStartable = "TaskNotStartable";

    /// <summary>
    /// Applies to a task with a part_of link: it has no branch of its own and works in its parent's
    /// branch, so the parent has to be started first.
    /// </summary>
    [Description("Родитель части ещё не в работе — сначала «Работать» у родителя")]
    public const string ParentNotStarted = "ParentNotStarted";

    [Description("Не выбран контур задачи: существующий или клон")]
    public const string TaskContourRequired = "TaskContourRequired";

    /// <summary>
    /// Goes with the Clone option; the context notes that the key given as AdminPubKey is the one
    /// that encrypts AdminPasswordBlob.
    /// </summary>
    [Description("Для клона нужен публичный ключ пароля администратора")]
    public const string AdminPubKeyRequired = "AdminPubKeyRequired";

    [Description("Контура нет — снесён или ссылка устарела")]
    public const string ContourNotFound = "ContourNotFound";

    [Description("Контур принадлежит другому проекту")]
    public const string ContourProjectMismatch = "ContourProjectMismatch";

    [Description("Задача работает только на dynamic-контуре")]
    public const string ContourNotDynamic = "ContourNotDynamic";

    [Description("Контур не запущен")]
    public const string ContourNotRunning = "ContourNotRunning";

    [Description("Контур на защищённой ветке — клонируйте")]
    public const string ProtectedBranch = "ProtectedBranch";

    [Description("У проекта нет слоёв с репозиторием — ветку создавать негде")]
    public const string ProjectHasNoLayers = "ProjectHasNoLayers";

    [Description("Репозитория нет в реестре кода")]
    public const string RepositoryNotFound = "RepositoryNotFound";

    [Description("Задача зависит от задач, работа по которым не идёт")]
    public const string DependencyNotStarted = "DependencyNotStarted";

    [Description("Репозиторий не подключён к проекту задачи")]
    public const string RepositoryNotInProject = "RepositoryNotInProject";

    [Description("Незавершённые зависимости в разных ветках — основа ветки неоднозначна")]
    public const string DependsOnSeveral = "DependsOnSeveral";

    /// <summary>
    /// According to its description, the clone's data choice must be one of snapshot, fresh or
    /// none.
    /// </summary>
    [Description("Данные клона — snapshot, fresh или none")]
    public const string DataInvalid = "DataInvalid";

    [Description("Контур с таким именем уже есть — выберите другое имя клона")]
    public const string ContourAlreadyExists = "ContourAlreadyExists";
}
