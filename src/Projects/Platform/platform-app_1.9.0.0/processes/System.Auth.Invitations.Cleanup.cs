/*
 * Removes invitations older than a number of days by running one command, Auth.Invite.Purge. The
 * command's Purged count becomes the result, and any command error ends in Failed.
 */
using Newtonsoft.Json.Linq;
using CRUD.Core;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemAuthInvitationsCleanupInitObject
    {
        /// <summary>
        /// Only null falls back to 30 days; an explicit 0 is sent as 0.
        /// </summary>
        public int? OlderThanDays { get; set; }
    }

    public class SystemAuthInvitationsCleanupContext
    {
        public long Purged { get; set; }
    }

    public class SystemAuthInvitationsCleanupProcessResult
    {
        public long Purged { get; set; }
    }

    [Process("System.Auth.Invitations.Cleanup")]
    public class SystemAuthInvitationsCleanup : BaseTypedProcess<SystemAuthInvitationsCleanupInitObject, SystemAuthInvitationsCleanupContext, SystemAuthInvitationsCleanupProcessResult>, IProcessScript
    {
        public SystemAuthInvitationsCleanup(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "system";

        public StartDefinition Start()
        {
            var start = new StartDefinition("Start");
            start.GetNextStage = () => Purge;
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
            endDefinition.GetData = stage => SuccessResult(new SystemAuthInvitationsCleanupProcessResult { Purged = Context.Purged });
            return endDefinition;
        }

        public CommandDefinition Purge()
        {
            var commandDefinition = new CommandDefinition("Удаляем завершённые приглашения", "Auth.Invite.Purge");
            // The payload is an anonymous object with a single OlderThanDays field, which the
            // command receives.
            commandDefinition.GetData = stage => new { OlderThanDays = InitObject.OlderThanDays ?? 30 };
            commandDefinition.GetNextStage = () =>
            {
                // The command result must contain a Purged value that converts to long; it becomes
                // the process result.
                Context.Purged = (long)Result["Purged"];
                return Success;
            };
            commandDefinition.GetNextErrorStage = () => Failed;
            return commandDefinition;
        }
    }
}
