/*
 * Records a change-history entry for an issue as one or more rows that share a group id, a
 * timestamp and an author. The stages run as Start, PrepareData, RowsAdd and then Success.
 * PrepareData builds the rows into Context.Rows. RowsAdd writes that array through the CRUD
 * add-list stage. Success reads Context.Rows back to report the group id and the row count.
 */
using CRUD.Core.Contract;
using CRUD.Models.IssueHistory;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [ELTATIX.Common.Definitions.Process.Process("Hub.Tasks.History.Add")]
    public class HubTasksHistoryAdd(JToken initObject, JObject session) : BaseTypedProcess<HubTasksHistoryAddInitObject, HubTasksHistoryAddContext, HubTasksHistoryAddProcessResult>(initObject, session), IProcessScript
    {
        #region Main Definition

        public override string Layer => "platform";

        public StartDefinition Start()
        {
            return new StartDefinition("Start")
            {
                GetNextStage = () => () => PrepareData()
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
                GetData = stage => SuccessResult(new HubTasksHistoryAddProcessResult()
                {
                    GroupId = Context.Rows[0].GroupId,
                    Count = Context.Rows.Length
                })
            };
        }

        public TransformDefinition PrepareData()
        {
            return new TransformDefinition("Готовим строки журнала")
            {
                GetNextStage = () =>
                {
                    // One id is generated per call and stamped on every row, so rows from the same
                    // call can be found together. The "N" format gives 32 hex digits with no
                    // hyphens.
                    var groupId = Guid.NewGuid().ToString("N");
                    var at = DateTime.UtcNow;
                    // A missing or non-numeric AuthId in the session leaves the author null rather
                    // than failing the stage.
                    var who = long.TryParse(Session["AuthId"]?.ToString(), out var a) ? (long?)a : null;

                    // A null or empty Entries array is replaced by one blank entity, so a
                    // comment-only call still writes exactly one row. That row has the default
                    // Field, OldValue and NewValue.
                    var list = InitObject.Entries is { Length: > 0 }
                        ? InitObject.Entries
                        : new[]
                        {
                            new IssueHistoryEntity()
                        };
                    // Each entry becomes a fresh entity with the shared issue, time, author, group
                    // and kind. The comment goes only on the first row: with three entries, index
                    // 0 gets InitObject.Comment and indexes 1 and 2 get null.
                    Context.Rows = list.Select((entry, index) => new IssueHistoryEntity()
                        {
                            IssueId = InitObject.IssueId,
                            At = at,
                            AuthId = who,
                            GroupId = groupId,
                            Kind = InitObject.Kind,
                            Field = entry.Field,
                            OldValue = entry.OldValue,
                            NewValue = entry.NewValue,
                            Comment = index == 0 ? InitObject.Comment : null,
                        })
                        .ToArray();
                    return () => RowsAdd();
                }
            };
        }

        public CRUDAddList<IssueHistoryEntity> RowsAdd()
        {
            return new CRUDAddList<IssueHistoryEntity>("Пишем журнал")
            {
                GetData = stage => Context.Rows,
                GetNextStage = result => () => Success()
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
}
