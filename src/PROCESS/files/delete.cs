/*
 * Soft-deletes the file binding found by InitObject.FileId, stepping through Start, BindingGet,
 * StorageHide and BindingDelete to Success, or ending in Failed. Each stage returns a definition
 * whose GetNextStage delegate names the next stage method. The binding loaded in BindingGet is
 * kept in Context.Binding, where BindingDelete takes its Id and then replaces it with the updated
 * model returned to the caller. Error is shared state: BindingGet sets it before Failed, and
 * StorageHide's error branch reads its Code.
 */
using System;
using CRUD.Core.Contract;
using CRUD.Models.FileBinding;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    [ELTATIX.Common.Definitions.Process.Process("System.Common.Files.Delete")]
    public class SystemCommonFilesDelete : BaseTypedProcess<SystemCommonFilesDeleteInitObject, SystemCommonFilesDeleteContext, SystemCommonFilesDeleteProcessResult>, IProcessScript
    {
        public SystemCommonFilesDelete(JToken initObject, JObject session) : base(initObject, session) { }

        public override string Layer
        {
            get { return "system"; }
        }

        public StartDefinition Start()
        {
            return new StartDefinition("Start")
            {
                GetNextStage = () => BindingGet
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
                GetData = stage => SuccessResult(new SystemCommonFilesDeleteProcessResult { File = Context.Binding })
            };
        }

        public CRUDQuerySingle<FileBindingEntity> BindingGet()
        {
            return new CRUDQuerySingle<FileBindingEntity>("Получаем файл")
            {
                GetData = stage => new CRUDQuerySingleRequest
                {
                    Filter = QB.Filter("And", QB.Condition("string", "FileId", "Equal", InitObject.FileId)),
                    Default = true
                },
                GetNextStage = result =>
                {
                    Context.Binding = result.Model;

                    // A missing binding and one already marked deleted or purged are handled the
                    // same way: both end in Failed with FileNotFound. A second delete of the same
                    // id therefore fails instead of patching the binding again.
                    if (Context.Binding == null || Context.Binding.Status == "deleted"
                        || Context.Binding.Status == "purged")
                    {
                        // Нечего удалять — ошибка проброшена сквозь процесс вызывателю
                        Error = SALError.Create("FileNotFound",
                            "Файла " + InitObject.FileId + " нет или он уже удалён");

                        return Failed;
                    }

                    return StorageHide;
                }
            };
        }

        /// <summary>
        /// Sets the stored file to private before the binding's status changes, so the visibility
        /// step comes first and the patch second.
        /// </summary>
        public CommandDefinition StorageHide()
        {
            return new CommandDefinition("Закрываем файл в хранилище", "Files.SetVisibility")
            {
                GetData = stage => new
                {
                    FileId = InitObject.FileId,
                    State = "private"
                },
                GetNextStage = () => BindingDelete,
                GetNextErrorStage = () =>
                {
                    // A FileNotFound from storage still leads on to BindingDelete, so a binding
                    // whose stored file is already gone is still marked deleted. Any other error
                    // code returns null, which names no next stage.
                    if (Error.Code == "FileNotFound") { return
                        BindingDelete; } return null; }
            };
        }

        public CRUDUpdate<FileBindingEntity> BindingDelete()
        {
            return new CRUDUpdate<FileBindingEntity>("Отмечаем файл удалённым")
            {
                GetData = stage => CRUDPatch.Of<FileBindingEntity>(Context.Binding.Id)
                    .Set(x => x.Status, "deleted")
                    .Set(x => x.DeletedAt, DateTime.UtcNow),
                GetNextStage = result =>
                {
                    Context.Binding = result.Model;

                    return Success;
                }
            };
        }
    }
}
