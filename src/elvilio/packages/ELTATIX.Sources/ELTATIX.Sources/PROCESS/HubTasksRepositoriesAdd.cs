/*
 * Declares the data types for adding repositories to a task. The input holds a task id and
 * repository names. The context holds the loaded task, a version number, a parent link and several
 * repository-name lists, and the result returns two of those lists. No stages are defined here;
 * the error class names the cases such a process can reject.
 */
using System;
using System.ComponentModel;
using CRUD.Core.Contract;
using CRUD.Models.Issue;
using CRUD.Models.IssueLink;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    public class HubTasksRepositoriesAddInitObject
    {
        public long IssueId { get; set; }
        public string[]? Repositories { get; set; }
    }

    public class HubTasksRepositoriesAddContext
    {
        public IssueEntity? Issue { get; set; }
        /// <summary>
        /// Nullable, so an unset version stays distinct from version 0.
        /// </summary>
        public long? Version { get; set; }
        public IssueLinkEntity? ParentLink { get; set; }
        public string[]? Before { get; set; }
        public string[]? Added { get; set; }
        public string[]? Repositories { get; set; }
        public string[]? Created { get; set; }
    }

    public class HubTasksRepositoriesAddProcessResult
    {
        /// <summary>
        /// Same shape as the context's Repositories and Created lists.
        /// </summary>
        public string[]? Repositories { get; set; }
        public string[]? Created { get; set; }
    }

    public class HubTasksRepositoriesAddErrors
    {
        /// <summary>
        /// Each code is its own name through nameof, so TaskNotFound is the string "TaskNotFound",
        /// and Description gives the text shown for it.
        /// </summary>
        [Description("Задачи нет — удалена или ссылка устарела")]
        public const string TaskNotFound = nameof(TaskNotFound);
        [Description("Репозиторий подключается только к задаче в работе")]
        public const string TaskNotInWork = nameof(TaskNotInWork);
        [Description("Часть работает в ветке родителя — подключайте репозиторий к родителю")]
        public const string TaskIsPart = nameof(TaskIsPart);
        [Description("Репозитории уже подключены к задаче")]
        public const string RepositoriesAlreadyAdded = nameof(RepositoriesAlreadyAdded);
        [Description("Задачу правили параллельно — список не перезаписан")]
        public const string VersionConflict = nameof(VersionConflict);
        [Description("Репозитория нет в реестре кода")]
        public const string RepositoryNotFound = nameof(RepositoryNotFound);
        [Description("Задача зависит от задач, работа по которым не идёт")]
        public const string DependencyNotStarted = nameof(DependencyNotStarted);
        [Description("Репозиторий не подключён к проекту задачи")]
        public const string RepositoryNotInProject = nameof(RepositoryNotInProject);
        [Description("Незавершённые зависимости в разных ветках — основа ветки неоднозначна")]
        public const string DependsOnSeveral = nameof(DependsOnSeveral);
    }
}
