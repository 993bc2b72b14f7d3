/*
 * Records a moderation decision for an uploaded file, changing its visibility in the Files storage
 * first when the decision alters it. Start leads to BindingGet, which loads the binding by FileId.
 * PrepareData checks the binding and the decision, then picks the next stage. StorageSet runs only
 * when the storage visibility must change, and it always continues to BindingModerate, which
 * patches the binding. The stages share Context (Binding, Moderation, StorageVisibility) and
 * Error, and Failed reports whatever Error holds.
 */
using System;
using SAL.Schema.Filters;
using ELTATIX.Common;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Process;
using CRUD.Core.Contract;
using ELTATIX.Script.Helpers;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using CRUD.Models.FileBinding;


namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Модерация файла: approve либо reject.
    /// Сначала, если нужно, меняем видимость в хранилище Files, потом записываем решение в привязку.
    /// </summary>
    [Process("System.Common.Files.Moderate")]
    public class SystemCommonFilesModerate : BaseTypedProcess<SystemCommonFilesModerateInitObject, SystemCommonFilesModerateContext, SystemCommonFilesModerateProcessResult>, IProcessScript
    {
        public SystemCommonFilesModerate(Newtonsoft.Json.Linq.JToken initObject, Newtonsoft.Json.Linq.JObject session) : base(initObject, session) { }

        public override string Layer => "system";

        public StartDefinition Start()
        {
            var stage = new StartDefinition("Start");
            stage.GetNextStage = () => BindingGet;
            return stage;
        }

        public EndDefinition Failed()
        {
            var stage = new EndDefinition("Failed");
            // Every path that routes here from PrepareData or StorageSet assigns Error first.
            stage.GetData = stage => FailedResult(Error);
            return stage;
        }

        public EndDefinition Success()
        {
            var stage = new EndDefinition("Success");
            // Context.Binding here is the model returned by the update in BindingModerate, not the
            // one first loaded.
            stage.GetData = stage => SuccessResult<SystemCommonFilesModerateProcessResult>(new SystemCommonFilesModerateProcessResult()
            {
                File = Context.Binding
            });
            return stage;
        }

        public CRUDQuerySingle<FileBindingEntity> BindingGet()
        {
            var stage = new CRUDQuerySingle<FileBindingEntity>("Получаем файл");
            stage.GetData = stage => new CRUDQuerySingleRequest()
            {
                Filter = (FilterNode)QB.Filter("And",
                        QB.Condition("string", "FileId", "Equal", InitObject.FileId)
                    ),
                Default = true
            };
            stage.GetNextStage = result =>
            {
                // The model may be null when no binding matches, and PrepareData treats that as
                // not found.
                Context.Binding = result.Model;
                return PrepareData;
            };
            return stage;
        }

        public TransformDefinition PrepareData()
        {
            var stage = new TransformDefinition("Подготовка данных");
            stage.GetNextStage = () =>
            {
                // Deleted and purged bindings give the same FileNotFound error as a missing one.
                if (Context.Binding == null || Context.Binding.Status == "deleted" || Context.Binding.Status == "purged")
                {
                    Error = SALError.Create("FileNotFound", $"Файла {InitObject.FileId} нет или он удалён");
                    return Failed;
                }

                // The decision is checked only after existence, so a missing file reports
                // FileNotFound even when the decision is also invalid.
                if (InitObject.Decision != "approve" && InitObject.Decision != "reject")
                {
                    Error = SALError.Create("FileArgumentsInvalid", $"Решение «{InitObject.Decision}» — approve или reject");
                    return Failed;
                }

                // The two accepted words map to the stored values approved and rejected.
                Context.Moderation = InitObject.Decision == "approve" ? "approved" : "rejected";

                // текущая видимость файла в хранилище
                var wantedVisibility = Context.Binding.Visibility == "public" && (Context.Binding.Moderation == "none" || Context.Binding.Moderation == "approved")
                    ? "public"
                    : "private";
                // This is the visibility after the decision: public only for a public binding that
                // is being approved. For example, a public binding with moderation none is
                // currently public, and a reject makes this private, so the values differ and
                // StorageSet runs. Approving a private binding leaves both private and skips the
                // storage call.
                Context.StorageVisibility = Context.Binding.Visibility == "public" && Context.Moderation == "approved"
                    ? "public"
                    : "private";

                return Context.StorageVisibility == wantedVisibility
                    ? (Func<IStageDefinition>)BindingModerate
                    : StorageSet;
            };
            return stage;
        }

        public CRUDUpdate<FileBindingEntity> BindingModerate()
        {
            var stage = new CRUDUpdate<FileBindingEntity>("Записываем решение");
            stage.GetData = stage =>
            {
                stage.NullHandling = true;
                // The patch is addressed by the binding Id and touches only Moderation and
                // ModerationReason, leaving Visibility as it is.
                return CRUDPatch.Of<FileBindingEntity>(Context.Binding.Id)
                    .Set(x => x.Moderation, Context.Moderation)
                    .Set(x => x.ModerationReason, InitObject.Reason);
            };
            stage.GetNextStage = result =>
            {
                Context.Binding = result.Model;
                return Success;
            };
            return stage;
        }

        public CommandDefinition StorageSet()
        {
            // Storage is changed before the decision is written, so a failure here leaves the
            // binding's moderation untouched.
            var stage = new CommandDefinition("Меняем видимость в хранилище", "Files.SetVisibility");
            stage.GetData = stage => new
            {
                fileId = InitObject.FileId,
                visibility = Context.StorageVisibility
            };
            stage.GetNextStage = () => BindingModerate;
            stage.GetNextErrorStage = () =>
            {
                // Only a FileNotFound from the storage command is rewritten, as FileNotUploaded.
                // For any other code this returns null and picks no stage.
                if (Error.Code != "FileNotFound") return null;
                Error = SALError.Create("FileNotUploaded", $"Файл {InitObject.FileId} ещё не загружен");
                return Failed;
            };
            return stage;
        }
    }
}
