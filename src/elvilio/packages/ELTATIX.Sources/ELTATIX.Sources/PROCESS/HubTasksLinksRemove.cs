/*
 * Removes one task link by its id as a chain of stages. Start goes to LinkGet, which loads the
 * link; LinkDelete then deletes it; HistoryFromAdd and HistoryToAdd each run a history sub-process
 * for one end of the link; Success returns the removed link. Context.Link is shared state that
 * LinkGet sets and every later stage reads. A fetch failing with EntityNotFound is recast as
 * LinkNotFound and ends in Failed.
 */
using System.Collections.Generic;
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
    public class HubTasksLinksRemoveInitObject
    {
        public long Id { get; set; }
    }
    public class HubTasksLinksRemoveContext
    {
        public IssueLinkEntity? Link { get; set; }
    }
    public class HubTasksLinksRemoveProcessResult
    {
        public IssueLinkEntity? Link { get; set; }
    }

    /// <summary>
    /// Each code equals its own name through nameof, so LinkNotFound is the string "LinkNotFound",
    /// and the Description attribute holds the readable text.
    /// </summary>
    public class HubTasksLinksRemoveErrors
    {
        [Description("Связи нет — удалять нечего")]
        public const string LinkNotFound = nameof(LinkNotFound);
    }

    [Process("Hub.Tasks.Links.Remove")]
    public class HubTasksLinksRemove : BaseTypedProcess<
        HubTasksLinksRemoveInitObject,
        HubTasksLinksRemoveContext,
        HubTasksLinksRemoveProcessResult>,
        IProcessScript
    {
        public HubTasksLinksRemove(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            return new StartDefinition("Start") { GetNextStage = () => LinkGet };
        }

        public EndDefinition Failed()
        {
            return new EndDefinition("Failed") { GetData = (stage) => FailedResult(Error) };
        }

        public EndDefinition Success()
        {
            return new EndDefinition("Success")
            {
                GetData = (stage) => SuccessResult(new HubTasksLinksRemoveProcessResult() { Link = Context.Link })
            };
        }

        public CRUDGet<IssueLinkEntity> LinkGet()
        {
            return new CRUDGet<IssueLinkEntity>("Получаем связь")
            {
                GetData = (stage) => new CRUDGetRequest() { Id = InitObject.Id },
                GetNextStage = (CRUDModelResult<IssueLinkEntity> result) =>
                {
                    // The link is kept here before deletion because both history stages need its
                    // FromId, ToId and Kind after the record is gone.
                    Context.Link = result.Model;
                    return LinkDelete;
                },
                GetNextErrorStage = () =>
                {
                    // Only a missing link is mapped to this process's own error and routed to
                    // Failed. Any other error keeps its original Error, and this handler returns
                    // no stage.
                    if (Error.Code == "EntityNotFound")
                    {
                        Error = SALError.Create(HubTasksLinksRemoveErrors.LinkNotFound, $"Связь #{InitObject.Id} не найдена — удалять нечего");
                        return Failed;
                    }
                    return null;
                }
            };
        }

        public CRUDDelete<IssueLinkEntity> LinkDelete()
        {
            return new CRUDDelete<IssueLinkEntity>("Удаляем связь")
            {
                GetData = (stage) => new CRUDDeleteRequest() { Id = InitObject.Id },
                GetNextStage = (result) => HistoryFromAdd
            };
        }

        public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> HistoryFromAdd()
        {
            return new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Журнал задачи From")
            {
                GetData = (stage) => new HubTasksHistoryAddInitObject()
                {
                    IssueId = Context.Link.FromId,
                    Kind = "link",
                    Entries = new[] { new CRUD.Models.IssueHistory.IssueHistoryEntity() { Field = "Link", OldValue = $"{Context.Link.Kind} #{Context.Link.ToId}" } }
                },
                GetNextStage = (result) => HistoryToAdd
            };
        }

        public SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult> HistoryToAdd()
        {
            // Maps each kind to how it reads from the other end. A depends_on link from task 5 to
            // task 9 logs "blocks #5" on task 9, while relates reads the same both ways. A Kind
            // missing from this map makes the indexer throw KeyNotFoundException when GetData
            // builds the entry.
            var inverse = new Dictionary<string, string>() { { "part_of", "has_part" }, { "depends_on", "blocks" }, { "relates", "relates" } };
            return new SubDefinition<HubTasksHistoryAddInitObject, HubTasksHistoryAddProcessResult>("Журнал задачи To")
            {
                GetData = (stage) => new HubTasksHistoryAddInitObject()
                {
                    IssueId = Context.Link.ToId,
                    Kind = "link",
                    Entries = new[] { new CRUD.Models.IssueHistory.IssueHistoryEntity() { Field = "Link", OldValue = $"{inverse[Context.Link.Kind]} #{Context.Link.FromId}" } }
                },
                GetNextStage = (result) => Success
            };
        }
    }
}
