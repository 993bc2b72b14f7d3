/*
 * Records a moderation decision on one file by handing it to a single sub-process stage and
 * returning the file that stage reports. Start passes control to CommonCall, which forwards the
 * file id, decision and reason unchanged. On success the returned file is kept in Context and
 * Success emits it; on error the flow ends in Failed with the current Error.
 */
using Newtonsoft.Json.Linq;
using SAL.Schema;
using SAL.Schema.Filters;
using SAL.Abstractions;
using CRUD.Core;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [Process("System.Files.Moderate")]
    public class SystemFilesModerate : BaseTypedProcess<SystemFilesModerateInitObject, SystemFilesModerateContext, SystemFilesModerateProcessResult>, IProcessScript
    {
        public SystemFilesModerate(JToken initObject, JObject session) : base(initObject, session)
        {
        }

        public override string Layer => "system";

        public StartDefinition Start()
        {
            var definition = new StartDefinition("Start");
            definition.GetNextStage = () => CommonCall;
            return definition;
        }

        public EndDefinition Failed()
        {
            var definition = new EndDefinition("Failed");
            definition.GetData = stage => FailedResult(Error);
            return definition;
        }

        public EndDefinition Success()
        {
            var definition = new EndDefinition("Success");
            definition.GetData = stage => SuccessResult(
                new SystemFilesModerateProcessResult
                {
                    File = Context.File
                });
            return definition;
        }

        public SubDefinition<SystemCommonFilesModerateInitObject, SystemCommonFilesModerateProcessResult> CommonCall()
        {
            var definition = new SubDefinition<SystemCommonFilesModerateInitObject, SystemCommonFilesModerateProcessResult>("Записываем решение модерации");
            definition.GetData = stage => new SystemCommonFilesModerateInitObject
            {
                FileId = InitObject.FileId,
                Decision = InitObject.Decision,
                Reason = InitObject.Reason
            };
            // Context.File must be assigned here, before Success runs, because Success reads it
            // when building the result; the next stage is returned as a delegate rather than
            // invoked.
            definition.GetNextStage = result =>
            {
                Context.File = result.File;
                return () => Success;
            };
            // Any error from the sub-process ends the flow in Failed, so Context.File stays unset
            // on that path.
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }
    }
}
