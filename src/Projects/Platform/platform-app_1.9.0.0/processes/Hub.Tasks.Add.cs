/*
 * Creates a task in a project and gives it a branch name. ProjectGet loads the project, and
 * IssueAdd inserts the issue as open, with the caller from the session as creator. BranchSet
 * derives the branch from the new Id and an optional slug and saves it, and HistoryAdd runs the
 * history sub-process with the status and branch before Success. Context carries the project,
 * issue and branch between stages, so the branch can only be computed after the insert returns an
 * Id. A missing project becomes ProjectNotFound; no other stage maps its errors.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using CRUD.Core.Contract;
using CRUD.Models.Issue;
using CRUD.Models.IssueHistory;
using CRUD.Models.Project;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Input of Hub.Tasks.Add: AssigneeAuthId and ReviewerAuthId may be null, and Slug only shapes
    /// the branch name.
    /// </summary>
    public class HubTasksAddInitObject
    {
        public long ProjectId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Kind { get; set; }
        public long? AssigneeAuthId { get; set; }
        public long? ReviewerAuthId { get; set; }
        public string Slug { get; set; }
    }

    public class HubTasksAddContext
    {
        public ProjectEntity Project { get; set; }
        public IssueEntity Issue { get; set; }
        public string Branch { get; set; }
    }

    public class HubTasksAddProcessResult
    {
        public long IssueId { get; set; }
        public string Branch { get; set; }
        public string Status { get; set; }
    }

    public class HubTasksAddErrors
    {
        /// <summary>
        /// The Description attribute attaches the readable text to this error code.
        /// </summary>
        [Description("Проекта нет — удалён или ссылка устарела")]
        public const string ProjectNotFound = "ProjectNotFound";
    }

    [Process("Hub.Tasks.Add")]
    public class HubTasksAdd : BaseTypedProcess<HubTasksAddInitObject, HubTasksAddContext, HubTasksAddProcessResult>, IProcessScript
    {
        public HubTasksAdd(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            var start = new StartDefinition("Start");
            start.GetNextStage = () => ProjectGet;
            return start;
        }

        public EndDefinition Failed()
        {
            var endDefinition = new EndDefinition("Failed");
            endDefinition.GetData = stage => FailedResult(Error);
            return endDefinition;
        }

        public EndDefinition Success()
        {
            var endDefinition = new EndDefinition("Success");
            // Status comes from the issue record returned by BranchSet, not from the value
            // IssueAdd sent.
            endDefinition.GetData = stage => SuccessResult(new HubTasksAddProcessResult
            {
                IssueId = Context.Issue.Id,
                Branch = Context.Branch,
                Status = Context.Issue.Status
            });
            return endDefinition;
        }

        public CRUDGet<ProjectEntity> ProjectGet()
        {
            var stageDefinition = new CRUDGet<ProjectEntity>("Получаем проект");
            stageDefinition.GetData = stage => new CRUDGetRequest
            {
                Id = InitObject.ProjectId
            };
            stageDefinition.GetNextStage = result =>
            {
                Context.Project = result.Model;
                return IssueAdd;
            };
            stageDefinition.GetNextErrorStage = () =>
            {
                // если проекта нет — понятная ошибка
                if (Error.Code == "EntityNotFound")
                {
                    Error = SAL.Abstractions.SALError.Create(HubTasksAddErrors.ProjectNotFound, $"Проекта #{InitObject.ProjectId} нет");
                    return Failed;
                }
                return null;
            };
            return stageDefinition;
        }

        public CRUDAdd<IssueEntity> IssueAdd()
        {
            var stageDefinition = new CRUDAdd<IssueEntity>("Заводим задачу");
            // CreatedBy keeps the raw AuthId text, while CreatedByAuthId holds it parsed; a
            // missing or non-numeric AuthId gives null there.
            stageDefinition.GetData = stage => new IssueEntity
            {
                ProjectId = Context.Project.Id,
                Title = InitObject.Title,
                Description = InitObject.Description,
                Kind = InitObject.Kind,
                // новая задача открыта: ветку в git и контур она получает при «Работать» (Hub.Tasks.Start)
                Status = "open",
                AssigneeAuthId = InitObject.AssigneeAuthId,
                ReviewerAuthId = InitObject.ReviewerAuthId,
                CreatedBy = Session["AuthId"]?.ToString(),
                CreatedByAuthId = long.TryParse(Session["AuthId"]?.ToString(), out var authId) ? authId : (long?)null,
                CreatedAt = DateTime.UtcNow
            };
            stageDefinition.GetNextStage = result =>
            {
                Context.Issue = result.Model;
                return BranchSet;
            };
            return stageDefinition;
        }

        public CRUDUpdate<IssueEntity> BranchSet()
        {
            var stageDefinition = new CRUDUpdate<IssueEntity>("Имя ветки задачи");
            // The slug is trimmed and lower-cased, every run of characters outside a-z and 0-9
            // becomes one dash, and dashes at the edges are dropped. So " Fix Login Page! "
            // becomes fix-login-page, and issue 57 gets task/57-fix-login-page. Cyrillic-only or
            // empty input leaves nothing, which gives task/57.
            stageDefinition.GetData = stage =>
            {
                // task/<номер>[-<slug>]: номер делает имя уникальным, slug — читаемым;
                // rel/* и hotfix/* — ветки релизов платформы, задачам не годятся
                var slug = Regex.Replace((InitObject.Slug ?? "").Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
                // Dashes are trimmed again after the cut so the name cannot end in a dash when the
                // 40th character was a separator.
                if (slug.Length > 40)
                    slug = slug.Substring(0, 40).TrimEnd('-');
                Context.Branch = slug.Length == 0 ? $"task/{Context.Issue.Id}" : $"task/{Context.Issue.Id}-{slug}";
                return CRUDPatch.Of<IssueEntity>(Context.Issue.Id)
                    .Set(x => x.Branch, Context.Branch);
            };
            stageDefinition.GetNextStage = result =>
            {
                // The issue is replaced with the updated record so later stages see the saved
                // Branch and Status.
                Context.Issue = result.Model;
                return HistoryAdd;
            };
            return stageDefinition;
        }

        public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> HistoryAdd()
        {
            // The history gets two entries, Status and Branch, carrying only new values, and the
            // comment names the project; this stage has no error handler.
            return new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Пишем журнал")
            {
                GetData = stage => new HubTasksHistoryAddInitObject
                {
                    IssueId = Context.Issue.Id,
                    Kind = "state",
                    Entries = new[]
                    {
                        new IssueHistoryEntity { Field = "Status", NewValue = Context.Issue.Status },
                        new IssueHistoryEntity { Field = "Branch", NewValue = Context.Branch }
                    },
                    Comment = $"Задача заведена в проекте {Context.Project.Name}"
                },
                GetNextStage = result => Success
            };
        }
    }
}
