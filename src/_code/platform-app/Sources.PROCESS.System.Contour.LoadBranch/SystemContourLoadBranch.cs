/*
 * Runs a branch load as a chain of stages and records the outcome in the Contour/LastSync
 * environment value. Start goes to SyncBranch, which calls the Dynamic.LoadBranch command and adds
 * a UTC "At" stamp to its result. LastSyncGet then looks up the stored value. It goes to
 * LastSyncAdd when none exists, or keeps the record's Id and goes to LastSyncUpdate. Context.Sync
 * and Context.SyncId carry data between these stages. Each stage picks its successor through
 * GetNextStage delegates, and a failed command or write routes to Failed.
 */
using System;
using Newtonsoft.Json.Linq;
using SAL.API;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [Process("System.Contour.LoadBranch")]
    public class SystemContourLoadBranch
        : BaseTypedProcess<SystemContourLoadBranchInitObject, SystemContourLoadBranchContext, SystemContourLoadBranchProcessResult>,
          IProcessScript
    {
        #region"ENGINE"

        public SystemContourLoadBranch(JToken initObject, JObject session)
            : base(initObject, session)
        {
        }

        #endregion

        #region "PROCESS"

        public override string Layer
        {
            get { return "system"; }
        }
        /// <summary>
        /// Entry stage: it does no work of its own and hands straight to SyncBranch.
        /// </summary>
        public StartDefinition Start()
        {
            StartDefinition definition = new StartDefinition("Start");
            definition.GetNextStage = () => SyncBranch;
            return definition;
        }
        public EndDefinition Failed()
        {
            EndDefinition definition = new EndDefinition("Failed");
            definition.GetData = stage =>
                                 {
                                     // Builds the failure payload from the Error value held by the
                                     // base process.
                                     return FailedResult(Error);
                                 };
            return definition;
        }
        public EndDefinition Success()
        {
            EndDefinition definition = new EndDefinition("Success");

            definition.GetData = stage =>
                                 {
                                     // The success payload is the same stamped sync object that
                                     // was written to LastSync.
                                     return SuccessResult(Context.Sync);
                                 };
            return definition;
        }
        public CommandDefinition SyncBranch()
        {
            // The command receives the init object's Branch and Force values unchanged.
            CommandDefinition definition = new CommandDefinition("Синхронизация ветки", "Dynamic.LoadBranch");
            definition.GetData = stage =>
                                 {
                                     return new
                                            {
                                                Branch = InitObject.Branch,                                                
                                                Force = InitObject.Force,
                                            };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             // Result is the command's output here, and it is
                                             // converted to a JObject so that a field can be added
                                             // to it before saving.
                                             Context.Sync                                             = Result.ToObject<JObject>();
                                             // The round-trip "o" format on a UTC time gives an
                                             // ISO 8601 string ending in Z.
                                             Context.Sync["At"]                                       = DateTime.UtcNow.ToString("o");
                                             // Context.Sync must be set before the lookup, because
                                             // both the add and the update stages serialize it.
                                             return LastSyncGet;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }
        public CRUDDefinition LastSyncAdd()
        {
            CRUDDefinition definition = new CRUDDefinition("Создаём env Contour/LastSync", "EnvironmentValue", "Add");

            definition.GetData = stage =>
                                 {
                                     return new
                                            {
                                                Group = "Contour",
                                                Name  = "LastSync",
                                                Value = Context.Sync.ToString(Newtonsoft.Json.Formatting.None)
                                            };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             return Success;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }
        public CRUDDefinition LastSyncGet()
        {
            // Looks for one EnvironmentValue record whose Group equals Contour and whose Name
            // equals LastSync.
            CRUDDefinition definition = new CRUDDefinition("Ищем env Contour/LastSync", "EnvironmentValue", "QueryFilterSingle");

            definition.GetData = stage =>
                                 {
                                     return new
                                            {
                                                Filter = QB.Filter("And",
                                                            QB.Condition("string",  "Group", "Equal", "Contour"),
                                                            QB.Condition("string",  "Name",  "Equal", "LastSync")
                                                        ),
                                                Default = true
                                            };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             var Model = Result["Model"];

                                             // A null Model means no LastSync record exists yet,
                                             // so it is created. Otherwise the existing record is
                                             // updated in place.
                                             if (Model.Type == JTokenType.Null)
                                             {
                                                 return LastSyncAdd;
                                             }
                                             else
                                             {
                                                 // The explicit cast needs Id to be present and
                                                 // numeric, and the stored Id is what LastSyncUpdate
                                                 // later targets.
                                                 Context.SyncId = (long)Model["Id"];
                                                 return LastSyncUpdate;                                                 
                                             }
                                         };
            return definition;
        }
        public CRUDDefinition LastSyncUpdate()
        {
            CRUDDefinition definition = new CRUDDefinition("Обновляем env Contour/LastSync", "EnvironmentValue", "Update");

            definition.GetData = stage =>
                                 {
                                     return new
                                            {
                                             Model = new
                                                     {
                                                        Id    = Context.SyncId,
                                                        Group = "Contour",
                                                        Name  = "LastSync",
                                                        Value = Context.Sync.ToString(Newtonsoft.Json.Formatting.None)
                                                     }
                                            };
                                 };

            definition.GetNextStage = () =>
                                         {
                                             return Success;
                                         };
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// These explicit IProcessScript members only forward to the base class, exposing its
        /// context, session, result and clearing operations through the interface.
        /// </summary>
        JObject IProcessScript.GetContext()
        {
            return base.GetContext();
        }

        JObject IProcessScript.GetSession()
        {
            return base.GetSession();
        }

        void IProcessScript.Clear()
        {
            base.Clear();
        }

        void IProcessScript.SetResult(CommonCommandResult result)
        {
            base.SetResult(result);
        }

        void IProcessScript.SetContext(JObject context)
        {
            base.SetContext(context);
        }

        void IProcessScript.SetSession(JObject session)
        {
            base.SetSession(session);
        }

        #endregion
    }
}
