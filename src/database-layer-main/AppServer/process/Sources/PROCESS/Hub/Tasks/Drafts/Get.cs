/*
 * Declares the data types for fetching a task's drafts. The input identifies the task by IssueId
 * together with project, category and type name. The context holds the loaded task, contour,
 * project and server entities, the raw rows, and both draft texts. The result returns the contour
 * as a string alongside the git draft and the server draft. The error codes cover a missing task,
 * a task without a contour, a stopped contour and a contour that no longer exists.
 */
using System.ComponentModel;
using CRUD.Core.Contract;
using CRUD.Models.Contour;
using CRUD.Models.Issue;
using CRUD.Models.Project;
using CRUD.Models.Server;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    public class HubTasksDraftsGetInitObject
    {
        /// <summary>Id задачи</summary>
        public long IssueId { get; set; }

        /// <summary>Проект</summary>
        public string Project { get; set; }

        /// <summary>Категория</summary>
        public string Category { get; set; }

        /// <summary>Тип</summary>
        public string TypeName { get; set; }
    }

    /// <summary>
    /// Git and Draft here have the same names and types as the result's fields, while the other
    /// members hold whole entities or raw JSON rows.
    /// </summary>
    public class HubTasksDraftsGetContext
    {
        /// <summary>Задача</summary>
        public IssueEntity Issue { get; set; }

        /// <summary>Контур задачи</summary>
        public ContourEntity Contour { get; set; }

        /// <summary>Проект</summary>
        public ProjectEntity Project { get; set; }

        /// <summary>Сервер</summary>
        public ServerEntity Server { get; set; }

        /// <summary>Строки</summary>
        public JArray Rows { get; set; }

        /// <summary>Черновик в git</summary>
        public string Git { get; set; }

        /// <summary>Черновик на сервере</summary>
        public string Draft { get; set; }
    }

    /// <summary>
    /// Returns both draft versions side by side, the git one and the server one, and gives the
    /// contour as a string rather than the entity kept in Context.
    /// </summary>
    public class HubTasksDraftsGetProcessResult
    {
        /// <summary>Контур по которому нашли</summary>
        public string Contour { get; set; }

        /// <summary>Черновик в git</summary>
        public string Git { get; set; }

        /// <summary>Черновик на сервере</summary>
        public string Draft { get; set; }
    }

    /// <summary>
    /// Each code's string value equals its name. For the three contour-related codes, the
    /// description tells the user the task can still be viewed from git.
    /// </summary>
    public class HubTasksDraftsGetErrors
    {
        /// <summary>Задачи нет</summary>
        [Description("Задачи нет — удалена или ссылка устарела")]
        public const string TaskNotFound = "TaskNotFound";

        /// <summary>У задачи нет контура — черновиков нет</summary>
        [Description("У задачи нет контура — черновиков нет, смотреть git")]
        public const string TaskHasNoContour = "TaskHasNoContour";

        /// <summary>Контур остановлен</summary>
        [Description("Контур задачи остановлен — доступен просмотр из git")]
        public const string ContourStopped = "ContourStopped";

        /// <summary>Контура больше нет</summary>
        [Description("Контура задачи больше нет — доступен просмотр из git")]
        public const string ContourNotFound = "ContourNotFound";
    }
}
