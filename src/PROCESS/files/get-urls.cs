/*
 * Resolves URLs for a batch of file ids, but only for bindings whose status is pending or
 * attached. BindingsGet narrows the requested ids to these live ones in Context.LiveFileIds. If
 * none remain it goes straight to Success; otherwise UrlsGet sends them to storage with the
 * caller's Variant and TtlMinutes. The storage reply becomes Context.Urls, which Success returns.
 */
using System.Linq;
using CRUD.Core.Contract;
using CRUD.Models.FileBinding;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using ELTATIX.Sources.MODEL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemCommonFilesGetUrlsInitObject
    {
        [Required]
        public string[] FileIds { get; set; }
        public string Variant { get; set; }
        public int? TtlMinutes { get; set; }
    }

    public class SystemCommonFilesGetUrlsContext
    {
        /// <summary>
        /// Holds file ids from the matched bindings, in query result order. Requested ids with no
        /// binding or with another status are left out.
        /// </summary>
        public string[] LiveFileIds { get; set; }
        public FileUrl[] Urls { get; set; }
    }

    public class SystemCommonFilesGetUrlsProcessResult
    {
        public FileUrl[] Urls { get; set; }
    }

    [ELTATIX.Common.Definitions.Process.Process("System.Common.Files.GetUrls")]
    public class SystemCommonFilesGetUrls : BaseTypedProcess<SystemCommonFilesGetUrlsInitObject, SystemCommonFilesGetUrlsContext, SystemCommonFilesGetUrlsProcessResult>, IProcessScript
    {
        public SystemCommonFilesGetUrls(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer
        {
            get { return "system"; }
        }

        public StartDefinition Start()
        {
            return new StartDefinition("Start")
            {
                GetNextStage = () => BindingsGet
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
                GetData = stage => SuccessResult(new SystemCommonFilesGetUrlsProcessResult { Urls = Context.Urls })
            };
        }

        public CRUDQuery<FileBindingEntity> BindingsGet()
        {
            return new CRUDQuery<FileBindingEntity>("Получаем живые файлы")
            {
                GetData = stage => new CRUDQueryRequest
                {
                    Filter = QB.Filter("And",
                        QB.Condition("string[]", "FileId", "In", InitObject.FileIds),
                        QB.Condition("string[]", "Status", "In", new string[] { "pending", "attached" })),
                },
                GetNextStage = result =>
                {
                    Context.LiveFileIds = result.Models.Select(x => x.FileId).ToArray();
                    // Urls starts as an empty array, so the early Success returns an empty list
                    // rather than null when no file is live.
                    Context.Urls = new FileUrl[0];

                    // Skips the storage call when nothing is live. For example, two requested ids
                    // that are both deleted lead to Success with no URLs.
                    if (Context.LiveFileIds.Length == 0)
                    {
                        return Success;
                    }

                    return UrlsGet;
                }
            };
        }

        public CommandDefinition UrlsGet()
        {
            return new CommandDefinition("Ссылки у хранилища", "Files.Urls")
            {
                GetData = stage => new
                {
                    FileIds = Context.LiveFileIds,
                    Variant = InitObject.Variant,
                    TtlMinutes = InitObject.TtlMinutes
                },
                GetNextStage = () =>
                {
                    // The reply's Urls is read as a JSON object keyed by file id, with each value
                    // a URL string. A reply of {"a": "u"} becomes one FileUrl with FileId a and
                    // Url u. The order follows the reply's properties, not the requested ids.
                    Context.Urls = ((JObject)Result["Urls"])
                        .Properties()
                        .Select(x => new FileUrl { FileId = x.Name, Url = (string)x.Value })
                        .ToArray();

                    return Success;
                }
            };
        }
    }
}
