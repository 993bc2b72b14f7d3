/*
 * Data shapes for closing an issue: an input with an id and comment, a context holding the issue,
 * its parts and contour users, a result with id, status and removal flag, and string error codes.
 */
using System.ComponentModel;
using CRUD.Models.Issue;

namespace ELTATIX.Sources.PROCESS;

public class HubTasksCloseInitObject
{
    public long Id { get; set; }
    public string Comment { get; set; }
}

public class HubTasksCloseContext
{
    public IssueEntity Issue { get; set; }
    public string[] ContourUsers { get; set; }
    public bool ContourRemoved { get; set; }
    public IssueEntity[] Parts { get; set; }
}

public class HubTasksCloseProcessResult
{
    public long Id { get; set; }
    public string Status { get; set; }
    public bool ContourRemoved { get; set; }
}

public class HubTasksCloseErrors
{
    /// <summary>
    /// Each code's value equals its own name through nameof, so TaskNotFound holds the string
    /// "TaskNotFound"; the Description attribute carries the message text.
    /// </summary>
    [Description("Задачи нет — удалена или ссылка устарела")]
    public const string TaskNotFound = nameof(TaskNotFound);

    [Description("Задачу в этом статусе закрыть нельзя: в релизе или уже закрыта")]
    public const string TaskNotClosable = nameof(TaskNotClosable);

    [Description("У задачи есть незакрытые части")]
    public const string TaskHasOpenParts = nameof(TaskHasOpenParts);
}
