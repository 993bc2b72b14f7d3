/*
 * Declares the Async-type Hub.Tasks.Start command, which puts an open task into work, and binds it
 * to a handler deriving from BaseFrontHandlerAsync. The caller either picks an existing contour by
 * ContourId or describes a clone in the Clone object. A clone also needs an AdminPubKey, and the
 * caller may list repositories. The result reports the task id, its branch, the contour id, a
 * ContourOwned flag, an admin password blob and a status.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubTasksStart;

public static class HubTasksStartProcessConfig
{
    /// <summary>
    /// The declared errors describe these rules. The task must exist and be open, and a part's
    /// parent must already be in work. A contour must be chosen, and a clone needs a public key. An
    /// existing contour must exist, belong to the task's project, be dynamic, be running and not
    /// sit on a protected branch. The project needs layers with a repository. Repository and
    /// dependency rules match Hub.Tasks.Repositories.Add. Clone data must be snapshot, fresh or
    /// none, and the clone's contour name must not already exist.
    /// </summary>
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "Hub.Tasks.Start",
        HandlerType = "Async",
        ProcessName = "Hub.Tasks.Start",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new() { Name = "IssueId", Type = "long" },
            new() { Name = "ContourId", Type = "long?" },
            new() { Name = "Clone", Type = "JObject" },
            new() { Name = "AdminPubKey", Type = "string" },
            new() { Name = "Repositories", Type = "string[]" }
        ],
        ResultDto =
        [
            new() { Name = "IssueId", Type = "long" },
            new() { Name = "Branch", Type = "string" },
            new() { Name = "ContourId", Type = "long" },
            new() { Name = "ContourOwned", Type = "bool" },
            new() { Name = "AdminPasswordBlob", Type = "string" },
            new() { Name = "Status", Type = "string" }
        ],
        ErrorsDto =
        [
            new() { Code = "TaskNotFound", Description = "Задачи нет — удалена или ссылка устарела" },
            new()
            {
                Code = "TaskNotStartable",
                Description = "Начать можно только открытую задачу"
            },
            new()
            {
                Code = "ParentNotStarted",
                Description = "Родитель части ещё не в работе — сначала «Работать» у родителя"
            },
            new()
            {
                Code = "TaskContourRequired",
                Description = "Не выбран контур задачи: существующий или клон"
            },
            new()
            {
                Code = "AdminPubKeyRequired",
                Description = "Для клона нужен публичный ключ пароля администратора"
            },
            new() { Code = "ContourNotFound", Description = "Контура нет — снесён или ссылка устарела" },
            new()
            {
                Code = "ContourProjectMismatch",
                Description = "Контур принадлежит другому проекту"
            },
            new() { Code = "ContourNotDynamic", Description = "Задача работает только на dynamic-контуре" },
            new() { Code = "ContourNotRunning", Description = "Контур не запущен" },
            new() { Code = "ProtectedBranch", Description = "Контур на защищённой ветке — клонируйте" },
            new()
            {
                Code = "ProjectHasNoLayers",
                Description = "У проекта нет слоёв с репозиторием — ветку создавать негде"
            },
            new()
            {
                Code = "RepositoryNotFound",
                Description = "Репозитория нет в реестре кода"
            },
            new()
            {
                Code = "DependencyNotStarted",
                Description = "Задача зависит от задач, работа по которым не идёт"
            },
            new()
            {
                Code = "RepositoryNotInProject",
                Description = "Репозиторий не подключён к проекту задачи"
            },
            new()
            {
                Code = "DependsOnSeveral",
                Description = "Незавершённые зависимости в разных ветках — основа ветки неоднозначна"
            },
            new()
            {
                Code = "DataInvalid",
                Description = "Данные клона — snapshot, fresh или none"
            },
            new()
            {
                Code = "ContourAlreadyExists",
                Description = "Контур с таким именем уже есть — выберите другое имя клона"
            }
        ]
    };
}

/// <summary>
/// ContourId is optional (long?) in the command but declared as a plain long in the result.
/// </summary>
[Command("Hub.Tasks.Start", Exposure.FrontExecute)]
public class HubTasksStartFrontHandlerAsync(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerAsync(scope, HubTasksStartProcessConfig.Value);
