/*
 * Declares the data shapes for deploying an image version to a contour for an issue: the input,
 * the working context, the result and the error codes. The context holds the loaded issue, contour
 * and project, along with an operation id that the result returns.
 */
using System.ComponentModel;
using CRUD.Models.Contour;
using CRUD.Models.Issue;
using CRUD.Models.Project;

namespace ELTATIX.Sources.PROCESS
{
    public class HubTasksImagesDeployInitObject
    {
        public long IssueId { get; set; }
        public long ContourId { get; set; }
        public string Image { get; set; }
        public string Version { get; set; }
    }

    public class HubTasksImagesDeployContext
    {
        public IssueEntity Issue { get; set; }
        public ContourEntity Contour { get; set; }
        public ProjectEntity Project { get; set; }
        public long OperationId { get; set; }
    }

    public class HubTasksImagesDeployProcessResult
    {
        public long OperationId { get; set; }
        public string Contour { get; set; }
    }

    /// <summary>
    /// Each error code constant equals its own name. The Description attribute carries the
    /// human-readable text for that case.
    /// </summary>
    public class HubTasksImagesDeployErrors
    {
        [Description ("Задачи нет — удалена или ссылка устарела")]
        public const string TaskNotFound = nameof (TaskNotFound);

        [Description ("Контура нет — снесён или ссылка устарела")]
        public const string ContourNotFound = nameof (ContourNotFound);

        [Description ("Контур sealed — образы на него ставит только релиз")]
        public const string ContourSealed = nameof (ContourSealed);

        [Description ("Задача ещё не в работе — выкатывать нечего")]
        public const string TaskNotStarted = nameof (TaskNotStarted);
    }
}
