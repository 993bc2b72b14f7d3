/*
 * Adds a comment to a Hub task by writing it into the task's history. The stages run in a fixed
 * order: Start, then TextCheck, which rejects empty text, then IssueGet, which looks the task up
 * by id, then the HistoryAdd sub-process, and finally Success. Error codes are mapped into this
 * file's own codes before the process ends in Failed. The history group id returned by the
 * sub-process is held in Context until Success returns it.
 */
using System;
using System.ComponentModel;
using CRUD.Core.Contract;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Models.Issue;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Input of the process: the target task id and the raw comment text, which may carry leading
    /// or trailing spaces.
    /// </summary>
    public class HubTasksCommentsAddInitObject
    {
        /// <summary>Id задачи к которой пишем комментарий</summary>
        public long IssueId { get; set; }

        /// <summary>Текст комментария</summary>
        public string Text { get; set; }
    }

    /// <summary>
    /// Holds the history group id between the HistoryAdd stage and the Success stage.
    /// </summary>
    public class HubTasksCommentsAddContext
    {
        /// <summary>guid группы записи в истории</summary>
        public string GroupId { get; set; }
    }

    public class HubTasksCommentsAddProcessResult
    {
        /// <summary>guid группы записи в истории</summary>
        public string GroupId { get; set; }
    }

    /// <summary>
    /// Error codes whose string values equal their names and are passed as codes to
    /// SALError.Create.
    /// </summary>
    public class HubTasksCommentsAddErrors
    {
        /// <summary>Комментарий пустой</summary>
        [Description("Комментарий пустой")]
        public const string EmptyComment = "EmptyComment";

        /// <summary>Задачи с таким id нет</summary>
        [Description("Задачи нет — удалена или ссылка устарела")]
        public const string TaskNotFound = "TaskNotFound";
    }

    /// <summary>Комментарий к задаче Hub - запись в историю</summary>
    [Process("Hub.Tasks.Comments.Add")]
    public class HubTasksCommentsAdd : BaseTypedProcess<HubTasksCommentsAddInitObject, HubTasksCommentsAddContext, HubTasksCommentsAddProcessResult>, IProcessScript
    {
        /// <summary>
        /// Hands the raw JSON init object and the session to the typed base class.
        /// </summary>
        public HubTasksCommentsAdd(JToken initObject, JObject session) : base(initObject, session) { }
        public override string Layer => "platform";

        /// <summary>
        /// Entry stage; it only passes control to TextCheck.
        /// </summary>
        public StartDefinition Start() => new StartDefinition("Start")
        {
            GetNextStage = () => TextCheck
        };

        public EndDefinition Failed() => new EndDefinition("Failed")
        {
            GetData = stage => FailedResult(Error)
        };

        /// <summary>
        /// Reads Context.GroupId, which only HistoryAdd sets, so this stage has data only when
        /// reached through HistoryAdd.
        /// </summary>
        public EndDefinition Success() => new EndDefinition("Success")
        {
            GetData = stage => SuccessResult(new HubTasksCommentsAddProcessResult() { GroupId = Context.GroupId })
        };

        public TransformDefinition TextCheck() => new TransformDefinition("Проверяем текст")
        {
            GetNextStage = () =>
            {
                // IsNullOrWhiteSpace rejects null, "" and "   " alike, so later stages can call
                // Trim without a null check and never get an empty result.
                if (string.IsNullOrWhiteSpace(InitObject.Text))
                {
                    Error = SALError.Create(HubTasksCommentsAddErrors.EmptyComment, "Комментарий пустой");
                    return Failed;
                }
                // The text is checked before the lookup, so an empty comment fails without a
                // database request.
                return IssueGet;
            }
        };

        /// <summary>
        /// The loaded entity is not used; a successful get only confirms that the task exists.
        /// </summary>
        public CRUDGet<IssueEntity> IssueGet() => new CRUDGet<IssueEntity>("Проверяем задачу")
        {
            GetData = stage => new CRUDGetRequest()
            {
                Id = InitObject.IssueId
            },
            GetNextStage = result => HistoryAdd,
            GetNextErrorStage = () =>
            {
                // Only EntityNotFound is rewritten into TaskNotFound with the id in the message,
                // for example IssueId 42 gives "Задачи #42 нет"; for any other code null is
                // returned and Error is left unchanged.
                if (Error.Code == "EntityNotFound")
                {
                    Error = SALError.Create(HubTasksCommentsAddErrors.TaskNotFound, $"Задачи #{InitObject.IssueId} нет");
                    return Failed;
                }
                return null;
            }
        };

        public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> HistoryAdd() => new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Пишем комментарий")
        {
            GetData = stage => new HubTasksHistoryAddInitObject()
            {
                IssueId = InitObject.IssueId,
                Kind = "comment",
                Comment = InitObject.Text.Trim()
            },
            GetNextStage = result =>
            {
                // The group id of the new history record is copied into Context for the Success
                // stage.
                Context.GroupId = result.GroupId;
                return Success;
            }
        };
    }
}
