/*
 * Attaches an uploaded file to a reference by running a chain of stages, each returning the next:
 * Start leads to BindingGet, which loads the binding whose FileId matches the input; PrepareData
 * then validates it, InfoGet asks the storage command Files.Info for the file's metadata, and
 * BindingAttach writes that metadata with status attached. Context.Binding and Context.Info carry
 * data between stages, so the order matters, since BindingAttach reads both. Any rejected check
 * sets Error and routes to Failed, while a completed update ends in Success with the stored
 * binding.
 */
using SAL.Abstractions;
using System;
using Newtonsoft.Json;
using CRUD.Models;
using Newtonsoft.Json.Linq;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using CRUD.Core.Contract;
using CRUD.Models.FileBinding;
using ELTATIX.Script.Helpers;
using Definitions = ELTATIX.Common.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    [Definitions.Process.ProcessAttribute("System.Common.Files.Attach")]
    public class SystemCommonFilesAttach : BaseTypedProcess<SystemCommonFilesAttachInitObject,SystemCommonFilesAttachContext,SystemCommonFilesAttachProcessResult>, IProcessScript
    {
        public override string Layer => "system";
        public SystemCommonFilesAttach(JToken initObject, JObject session) : base(initObject, session)
        {
        }
        public Definitions.Stages.Definitions.StartDefinition Start()
        {
            return new Definitions.Stages.Definitions.StartDefinition ("Start")
            {
       GetNextStage = () => { return BindingGet; },
                
            };
        }

        public Definitions.Stages.Definitions.EndDefinition Failed()
        {
            return new Definitions.Stages.Definitions.EndDefinition("Failed")
            {
                GetData = (stage) => FailedResult(Error),
            };
        }

        
        public Definitions.Stages.Definitions.EndDefinition Success()
        {
            return new Definitions.Stages.Definitions.EndDefinition("Success")
            {
                GetData = (stage) => SuccessResult<SystemCommonFilesAttachProcessResult>(new SystemCommonFilesAttachProcessResult() { File = Context.Binding }),
                
            };
        }

        public Definitions.Stages.Definitions.CRUDQuerySingle<FileBindingEntity> BindingGet() 
        {
            return new Definitions.Stages.Definitions.CRUDQuerySingle<FileBindingEntity>("Получаем файл")
            {
                GetData = (stage) => new CRUDQuerySingleRequest{
                    Filter = QB.Filter("And",
					QB.Condition("string","FileId","Equal", InitObject.FileId)
					),
					Default = true
				},
				
				GetNextStage = (result) =>
                {
           // Stored for PrepareData, which rejects a null binding as FileNotFound.
           Context.Binding = result.Model; return PrepareData;
                },
            };
        }

        public Definitions.Stages.Definitions.TransformDefinition PrepareData()
        {
            return new Definitions.Stages.Definitions.TransformDefinition("Подготовка данных")
            {
                GetNextStage = () =>
                {
                    // Checks run in this order and the first hit wins: a binding that is both
                    // attached and owned by another account reports FileAlreadyAttached, not
                    // FileNotOwned.
                    if (Context.Binding == null || Context.Binding.Status == "deleted" || Context.Binding.Status == "purged")
                    {
                        Error = SAL.Abstractions.SALError.Create("FileNotFound", $"Файла {InitObject.FileId} нет");
                        return Failed;
                    }

                    if (Context.Binding.Status == "attached")
                    {
                        Error = SAL.Abstractions.SALError.Create("FileAlreadyAttached", $"Файл {InitObject.FileId} уже привязан к {Context.Binding.Ref}");
                        return Failed;
                    }

                    // A binding with no OwnerAuthId passes for any session; otherwise it must
                    // equal the session's AuthId read as long?.
                    if (Context.Binding.OwnerAuthId != null && Context.Binding.OwnerAuthId != (long?)Session["AuthId"])
                    {
                        Error = SAL.Abstractions.SALError.Create("FileNotOwned", $"Файл {InitObject.FileId} загружен другой учёткой");
                        return Failed;
                    }

                    // ExpiresAt is compared with UTC now; null means the binding never expires,
                    // and a time already passed, e.g. one minute ago, fails.
                    if (Context.Binding.ExpiresAt != null && (DateTime)Context.Binding.ExpiresAt < DateTime.UtcNow)
                    {
                        Error = SAL.Abstractions.SALError.Create("FileExpired", $"Срок привязки файла {InitObject.FileId} истёк — загрузите заново");
                        return Failed;
                    }

                    return InfoGet;
                }
            };
        }

        public Definitions.Stages.Definitions.CommandDefinition InfoGet()
        {
            return new Definitions.Stages.Definitions.CommandDefinition("Описание файла в хранилище", "Files.Info")
            {
                GetData = (stage) => new ValueCommand<string>(InitObject.FileId),
                GetNextStage = () =>
                {
                    // Result holds the Files.Info output, whose fields BindingAttach reads.
                    Context.Info = Result.ToObject<JObject>();

                    return BindingAttach;
                },
                GetNextErrorStage = () =>
                {
                    // Only FileNotFound from storage is renamed to FileNotUploaded, since the
                    // binding exists here but the content does not; other codes return null and
                    // keep the command's Error.
                    if (Error.Code != "FileNotFound") return null;

                    Error = SAL.Abstractions.SALError.Create("FileNotUploaded", $"Файл {InitObject.FileId} ещё не загружен");
                    return Failed;
                }
            };
        }

        public Definitions.Stages.Definitions.CRUDUpdate<FileBindingEntity> BindingAttach()
        {
            // Patches only the listed fields of the binding by Id. Width and Height are read as
            // nullable, while Size and UploadedAt use non-nullable casts, so Files.Info must
            // supply them; AttachedAt is stamped with UTC now.
            return new Definitions.Stages.Definitions.CRUDUpdate<FileBindingEntity>("Привязываем файл")
            {
                GetData = (stage) => CRUDPatch.Of<FileBindingEntity>(Context.Binding.Id)
                    .Set(x => x.Status, "attached")
                    .Set(x => x.Ref, InitObject.Ref)
                    .Set(x => x.Kind, (string)Context.Info["Kind"])
                    .Set(x => x.ContentType, (string)Context.Info["ContentType"])
                    .Set(x => x.Size, (long)Context.Info["Size"])
                    .Set(x => x.Sha256, (string)Context.Info["Sha256"])
                    .Set(x => x.Width, (int?)Context.Info["Width"])
                    .Set(x => x.Height, (int?)Context.Info["Height"])
                    .Set(x => x.Variants, Context.Info["Variants"].ToObject<string[]>())
                    .Set(x => x.UploadedAt, (DateTime)Context.Info["UploadedAt"])
                    .Set(x => x.AttachedAt, DateTime.UtcNow),

                GetNextStage = (result) => {	Context.Binding = result.Model; return Success; },
            };
        }
    }

}
