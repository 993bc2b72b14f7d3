/*
 * Declares the input, working state and output shapes for a task-reading process, plus one error
 * code constant. The input carries only the task id. The context collects what stages load along
 * the way, and the result is the part handed back to the caller.
 */
using CRUD.Models.Issue;
using CRUD.Models.IssueLink;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    public class HubTasksGetInitObject
    {
        public long Id
        {
            get; set;
        }
    }

    public class HubTasksGetContext
    {
        public IssueEntity Issue
        {
            get; set;
        }
        /// <summary>
        /// Version is nullable, so a task with no version can be represented.
        /// </summary>
        public long? Version
        {
            get; set;
        }
        public ProjectEntity Project
        {
            get; set;
        }
        public string BaseBranch
        {
            get; set;
        }
        public JArray Commits
        {
            get; set;
        }
        public JArray Changes
        {
            get; set;
        }
        /// <summary>
        /// Snapshot is a flag, and SnapshotAt is a nullable time that can carry the moment it
        /// refers to.
        /// </summary>
        public bool Snapshot
        {
            get; set;
        }
        public System.DateTime? SnapshotAt
        {
            get; set;
        }
        public ContourEntity Contour
        {
            get; set;
        }
        public ServerEntity Server
        {
            get; set;
        }
        public JArray Drafts
        {
            get; set;
        }
        public IssueLinkEntity[] Links
        {
            get; set;
        }
    }

    /// <summary>
    /// The result repeats the context's fields except Project, Contour and Server, so those loaded
    /// entities stay internal.
    /// </summary>
    public class HubTasksGetProcessResult
    {
        public IssueEntity Issue
        {
            get; set;
        }
        public long? Version
        {
            get; set;
        }
        public string BaseBranch
        {
            get; set;
        }
        public JArray Commits
        {
            get; set;
        }
        public JArray Changes
        {
            get; set;
        }
        public bool Snapshot
        {
            get; set;
        }
        public System.DateTime? SnapshotAt
        {
            get; set;
        }
        public JArray Drafts
        {
            get; set;
        }
        public IssueLinkEntity[] Links
        {
            get; set;
        }
    }

    public class HubTasksGetErrors
    {
        /// <summary>
        /// The Description attribute holds the human-readable text for this code, while the
        /// constant value equals its own name.
        /// </summary>
        [System.ComponentModel.Description("Задачи нет — удалена или ссылка устарела")]
        public const string TaskNotFound = "TaskNotFound";
    }
}
