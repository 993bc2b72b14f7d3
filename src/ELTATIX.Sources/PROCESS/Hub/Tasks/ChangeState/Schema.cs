/*
 * Declares the state-change process's input, its result type and the context its stages fill in
 * turn. The input carries the issue id, the target status and an optional comment. The context
 * holds the loaded issue, its part_of links with the parent and parts on their other side, and the
 * depends_on links and issues. It also holds the contour, project and server used to query drafts,
 * the draft names found, and the branch snapshot later written to the issue.
 */
using CRUD.Models.Contour;
using CRUD.Models.Issue;
using CRUD.Models.IssueHistory;
using CRUD.Models.IssueLink;
using CRUD.Models.Project;
using CRUD.Models.Server;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Stages.Definitions;
using static ELTATIX.Script.Helpers.QB;

namespace ELTATIX.Sources.PROCESS;

#region Респонс задачи перехода задачи

public partial class HubTasksChangeStateProcessResult : ProcessResult;

#endregion

#region Инпут задачи перехода задачи

[ObjectSchema("Hub.Tasks.ChangeStateInitObject")]
public partial class HubTasksChangeStateInitObject : ProcessObject
{
    [PropertySchema("Id")]
    public long Id { get; set; }

    [PropertySchema("Status")]
    public string Status { get; set; }

    [PropertySchema("Comment")]
    public string Comment { get; set; }
}

#endregion

#region Контекст задачи перехода задачи

public partial class HubTasksChangeStateContext
{
    [ContextSchema]
    public IssueEntity Issue { get; set; }

    [ContextSchema]
    public IssueLinkEntity[] PartLinks { get; set; }

    [ContextSchema]
    public IssueEntity[] Parts { get; set; }

    /// <summary>
    /// Null when the issue is not the FromId of any part_of link; TransitionCheck treats that as a
    /// top-level issue.
    /// </summary>
    [ContextSchema]
    public IssueEntity? Parent { get; set; }

    [ContextSchema]
    public IssueLinkEntity[] DependsOnLinks { get; set; }

    [ContextSchema]
    public IssueEntity[] DependsOn { get; set; }

    [ContextSchema]
    public ContourEntity Contour { get; set; }

    [ContextSchema]
    public ProjectEntity Project { get; set; }

    [ContextSchema]
    public ServerEntity Server { get; set; }

    /// <summary>
    /// Project/Category/Name strings of drafted items, set only when the issue has a contour and no
    /// conflict was found first.
    /// </summary>
    [ContextSchema]
    public string[] Drafts { get; set; }

    /// <summary>
    /// Null until SnapshotGet runs, which happens only when a top-level issue is marked done;
    /// SnapshotGet replaces a null reply with an empty array.
    /// </summary>
    [ContextSchema]
    public JArray? SnapshotCommits { get; set; }

    [ContextSchema]
    public JArray? SnapshotChanges { get; set; }
}

#endregion
