/*
 * Resolves links for a batch of files by forwarding the request to one sub-process and returning
 * the links it produces. The flow is Start, then CommonCall, then either Success or Failed.
 * CommonCall copies the ids, variant and lifetime from the input and stores the returned array in
 * Context. Success then copies that array into the result.
 */
using Newtonsoft.Json.Linq;
using SAL.Schema;
using SAL.Schema.Filters;
using SAL.Abstractions;
using CRUD.Core;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using ELTATIX.Sources.MODEL;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Input for a link request; only FileIds is marked required, while Variant and TtlMinutes may
    /// be left null and are forwarded as they are.
    /// </summary>
    public class SystemFilesUrlsInitObject
    {
        [System.ComponentModel.DataAnnotations.Required]
        public string[] FileIds { get; set; }

        public string Variant { get; set; }

        public int? TtlMinutes { get; set; }
    }

    /// <summary>
    /// Carries the links from the sub-process stage to Success, which is their only reader.
    /// </summary>
    public class SystemFilesUrlsContext
    {
        public FileUrl[] Urls { get; set; }
    }

    public class SystemFilesUrlsProcessResult
    {
        public FileUrl[] Urls { get; set; }
    }

    [Process("System.Files.Urls")]
    public class SystemFilesUrls : BaseTypedProcess<SystemFilesUrlsInitObject, SystemFilesUrlsContext, SystemFilesUrlsProcessResult>, IProcessScript
    {
        public SystemFilesUrls(JToken initObject, JObject session) : base(initObject, session)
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
                new SystemFilesUrlsProcessResult
                {
                    Urls = Context.Urls
                });
            return definition;
        }

        public SubDefinition<SystemCommonFilesGetUrlsInitObject, SystemCommonFilesGetUrlsProcessResult> CommonCall()
        {
            var definition = new SubDefinition<SystemCommonFilesGetUrlsInitObject, SystemCommonFilesGetUrlsProcessResult>("Получаем ссылки");
            // No defaults are filled in here, so a null Variant or TtlMinutes reaches the
            // sub-process unchanged.
            definition.GetData = stage => new SystemCommonFilesGetUrlsInitObject
            {
                FileIds = InitObject.FileIds,
                Variant = InitObject.Variant,
                TtlMinutes = InitObject.TtlMinutes
            };
            definition.GetNextStage = result =>
            {
                Context.Urls = result.Urls;
                return () => Success;
            };
            // On failure Context.Urls stays unset and Failed returns Error instead.
            definition.GetNextErrorStage = () => Failed;
            return definition;
        }
    }
}
