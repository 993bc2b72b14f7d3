/*
 * Reads the change history of one issue and returns it newest first. The stages run as Start,
 * RowsGet and then Success. RowsGet queries history rows filtered by IssueId, sorts them and
 * stores them in Context.Rows. Success copies Context.Rows into the result.
 */
using CRUD.Core.Contract;
using CRUD.Models.IssueHistory;
using Newtonsoft.Json.Linq;
using System.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [ELTATIX.Common.Definitions.Process.Process("Hub.Tasks.History.Get")]
    public class HubTasksHistoryGet(JToken initObject, JObject session) : BaseTypedProcess<HubTasksHistoryGetInitObject, HubTasksHistoryGetContext, HubTasksHistoryGetProcessResult>(initObject, session), IProcessScript
    {
        #region Main Definition

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            return new StartDefinition("Start")
            {
                GetNextStage = () => () => RowsGet()
            };
        }

        public EndDefinition Failed()
        {
            return new EndDefinition("Failed")
            {
                GetData = stage => FailedResult(Error)
            };
        }

        public EndDefinition Success()
        {
            return new EndDefinition("Success")
            {
                GetData = stage => SuccessResult(new HubTasksHistoryGetProcessResult()
                {
                    Rows = Context.Rows
                })
            };
        }

        public CRUDQuery<IssueHistoryEntity> RowsGet()
        {
            return new CRUDQuery<IssueHistoryEntity>("Читаем журнал задачи")
            {
                GetData = stage => new CRUDQueryRequest()
                {
                    Filter = QB.Filter("And",
                        QB.Condition("long", nameof(IssueHistoryEntity.IssueId), "Equal", InitObject.IssueId)
                    )
                },
                GetNextStage = result =>
                {
                    // The sort puts the latest At first and orders rows with the same At by
                    // ascending Id. For example, two rows written in one Add call carry the same
                    // timestamp, so ids 5 and 3 come out as 3, then 5. With no matching rows the
                    // result is an empty array.
                    Context.Rows = result.Models
                        .OrderByDescending(row => row.At)
                        .ThenBy(row => row.Id)
                        .ToArray();
                    return () => Success();
                }
            };
        }

        #endregion

        #region IProcessScript

        /// <summary>
        /// The explicit interface members only forward to the base class methods of the same name.
        /// </summary>
        JObject IProcessScript.GetContext() => GetContext();

        JObject IProcessScript.GetSession() => GetSession();

        void IProcessScript.Clear() => Clear();

        void IProcessScript.SetResult(StageResult result) => SetResult(result);

        void IProcessScript.SetContext(JObject context) => SetContext(context);

        void IProcessScript.SetSession(JObject session) => SetSession(session);

        #endregion
    }

    /// <summary>
    /// Input for the read: the issue whose history is returned.
    /// </summary>
    public class HubTasksHistoryGetInitObject
    {
        public long IssueId { get; set; }
    }

    /// <summary>
    /// Holds the sorted rows between RowsGet and Success.
    /// </summary>
    public class HubTasksHistoryGetContext
    {
        public IssueHistoryEntity[] Rows { get; set; }
    }

    public class HubTasksHistoryGetProcessResult
    {
        public IssueHistoryEntity[] Rows { get; set; }
    }
}
