/*
 * Defines the System.WFM.StartKeys.Cleanup process in the system layer as a chain of stages. Start
 * leads to Purge, which sends the WFM.StartKeys.Purge command with an age threshold in hours. On
 * success, the command's Purged count is copied into the context and Success returns it as the
 * process result. On error, the flow ends at Failed, which reports the base Error. The explicit
 * IProcessScript members only forward to the matching base-class methods.
 */
#nullable enable

using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;

namespace ELTATIX.Sources.PROCESS
{
    using ELTATIX.Common.Definitions.Stages.Definitions;
    using ELTATIX.Common.Models;

    public class SystemWFMStartKeysCleanupInitObject
    {
        /// <summary>
        /// Nullable so that an omitted value falls back to 24 hours in Purge.
        /// </summary>
        public int? OlderThanHours { get; set; }
    }

    public class SystemWFMStartKeysCleanupContext
    {
        /// <summary>
        /// Kept in the context because Success builds its result in a separate delegate, after
        /// Purge's next-stage step has run.
        /// </summary>
        public long Purged { get; set; }
    }

    public class SystemWFMStartKeysCleanupProcessResult
    {
        public long Purged { get; set; }
    }

    [Process("System.WFM.StartKeys.Cleanup")]
    public class SystemWFMStartKeysCleanup : BaseTypedProcess<SystemWFMStartKeysCleanupInitObject, SystemWFMStartKeysCleanupContext, SystemWFMStartKeysCleanupProcessResult>, IProcessScript
    {
        public SystemWFMStartKeysCleanup(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer => "system";

        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start");

            stage.GetNextStage = () => Purge;

            return stage;
        }

        public EndDefinition Failed()
        {
            var stage = new EndDefinition("Failed");

            stage.GetData = stage => FailedResult(Error);

            return stage;
        }

        public EndDefinition Success()
        {
            var stage = new EndDefinition("Success");

            stage.GetData = stage => SuccessResult(new SystemWFMStartKeysCleanupProcessResult
            {
                Purged = Context.Purged
            });

            return stage;
        }

        public CommandDefinition Purge()
        {
            var stage = new CommandDefinition("Удаляем старые ключи запуска", "WFM.StartKeys.Purge");

            // A missing OlderThanHours becomes 24, so a call with no fields purges keys older than
            // a day; a value of 6 is sent as 6.
            stage.GetData = stage => new
            {
                olderThanHours = InitObject.OlderThanHours ?? 24
             };

            stage.GetNextStage = () =>
            {
                // The command result must carry a numeric Purged value for this explicit cast to a
                // long.
                Context.Purged = (long)Result[nameof(Context.Purged)];

                return Success;
            };
            stage.GetNextErrorStage = () => Failed;

            return stage;
        }

        JObject IProcessScript.GetContext() => GetContext();
        JObject IProcessScript.GetSession() => GetSession();

        void IProcessScript.Clear() => Clear();

        void IProcessScript.SetResult(StageResult result) => SetResult(result);

        void IProcessScript.SetContext(JObject context) => SetContext(context);
        void IProcessScript.SetSession(JObject session) => SetSession(session);
    }
}
