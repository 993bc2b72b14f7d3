/*
 * Holds the data for changing a task's status as plain settable types: a context bundling the task
 * with its project, contour, server, drafts, JSON snapshots, dependency and part links, and
 * parent, a result pairing a numeric id with a status string, and string error codes with readable
 * messages. None of these types contains any logic.
 */
using System.ComponentModel;

using Newtonsoft.Json.Linq;

using CRUD.Models.Issue;
using CRUD.Models.Project;
using CRUD.Models.Contour;
using CRUD.Models.Server;
using CRUD.Models.IssueLink;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Контекст процесса смены статуса задачи HUB.
    /// </summary>
    public class HubTasksChangeStateContext
    {
        public IssueEntity Issue { get; set; }
        public ProjectEntity Project { get; set; }
        public ContourEntity Contour { get; set; }
        public ServerEntity Server { get; set; }
        public string[] Drafts { get; set; }
        /// <summary>
        /// Both snapshots are untyped JSON arrays, so the compiler checks nothing about their
        /// element shape.
        /// </summary>
        public JArray SnapshotCommits { get; set; }
        public JArray SnapshotChanges { get; set; }
        /// <summary>
        /// Links and the tasks they point to sit in separate arrays, and nothing here ties them
        /// together by index.
        /// </summary>
        public IssueLinkEntity[] DependsOnLinks { get; set; }
        public IssueEntity[] DependsOn { get; set; }
        public IssueLinkEntity[] PartLinks { get; set; }
        public IssueEntity Parent { get; set; }
        public IssueEntity[] Parts { get; set; }

        /// <summary>
        /// Every property stays null after construction until a caller assigns it.
        /// </summary>
        public HubTasksChangeStateContext( ) { }
    }
    public class HubTasksChangeStateProcessResult
    {
        public long Id { get; set; }
        public string Status { get; set; }
    }
    public class HubTasksChangeStateErrors
    {
        #region Message errors

        /// <summary>
        /// Each code's value matches its constant name, and the Russian text sits only in the
        /// DescriptionAttribute, which can be read from the field through reflection.
        /// </summary>
        [Description( "Задачи нет — удалена или ссылка устарела" )]
        public const string TaskNotFound = "TaskNotFound";

        [Description( "Переход из текущего статуса в запрошенный не разрешён" )]
        public const string TaskTransitionDenied = "TaskTransitionDenied";

        [Description( "Часть отмечается, только пока родитель в работе" )]
        public const string PartParentNotInWork = "PartParentNotInWork";

        [Description( "У задачи есть неотмеченные части" )]
        public const string TaskHasOpenParts = "TaskHasOpenParts";

        [Description( "Задача зависит от незавершённых задач" )]
        public const string TaskBlocked = "TaskBlocked";

        [Description( "В контуре задачи драфты с неразрешённым конфликтом ветки" )]
        public const string TaskHasConflicts = "TaskHasConflicts";

        [Description( "В контуре задачи есть незакоммиченные драфты" )]
        public const string TaskHasDrafts = "TaskHasDrafts";

        #endregion
    }
}
