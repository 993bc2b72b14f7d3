/*
 * Declares the Async-type Hub.Tasks.Repositories.Add command and binds it to a handler deriving
 * from BaseFrontHandlerAsync. The command attaches a list of repositories to a task and returns
 * the full repository list plus those newly created. The declared errors describe the
 * preconditions. The task must exist, be in work, and not be a part, since parts use the parent's
 * branch. Each repository must exist in the code registry, belong to the task's project and not
 * already be attached. The task's dependencies must be started and must not sit in several
 * different branches.
 */
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubTasksRepositoriesAdd;

public static class HubTasksRepositoriesAddProcessConfig
{
    public static readonly FrontProcessConfig Value = new()
    {
        Method = "Hub.Tasks.Repositories.Add",
        HandlerType = "Async",
        ProcessName = "Hub.Tasks.Repositories.Add",
        SaveManual = true,
        SaveCompleted = true,
        CommandDto =
        [
            new() { Name = "IssueId", Type = "long" },
            new() { Name = "Repositories", Type = "string[]" }
        ],
        ResultDto =
        [
            new() { Name = "Repositories", Type = "string[]" },
            new() { Name = "Created", Type = "string[]" }
        ],
        ErrorsDto =
        [
            new()
            {
                // Here VersionConflict means a concurrent edit left the list unwritten. The
                // repository and dependency codes that follow are declared identically in
                // Hub.Tasks.Start.
                Code = "TaskNotFound",
                Description = "Задачи нет — удалена или ссылка устарела"
            },
            new()
            {
                Code = "TaskNotInWork",
                Description = "Репозиторий подключается только к задаче в работе"
            },
            new()
            {
                Code = "TaskIsPart",
                Description =
                    "Часть работает в ветке родителя — подключайте репозиторий к родителю"
            },
            new()
            {
                Code = "RepositoriesAlreadyAdded",
                Description = "Репозитории уже подключены к задаче"
            },
            new()
            {
                Code = "VersionConflict",
                Description = "Задачу правили параллельно — список не перезаписан"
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
            }
        ]
    };
}

[Command("Hub.Tasks.Repositories.Add", Exposure.FrontExecute)]
public class HubTasksRepositoriesAddFrontHandlerAsync(Autofac.ILifetimeScope scope)
    : ProcessHandler.Core.Implementations.Front.BaseFrontHandlerAsync(scope,
        HubTasksRepositoriesAddProcessConfig.Value);
