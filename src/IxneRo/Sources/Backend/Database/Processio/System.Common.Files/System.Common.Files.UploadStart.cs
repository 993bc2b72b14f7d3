/*
 * Runs an upload start as a chain of stages. Start moves to PrepareData, which fills in defaults
 * and checks the arguments. UploadPrepare then calls the Files.Upload.Prepare command for a file
 * id and upload address, BindingAdd records a FileBinding row, and Success returns the upload
 * details. Stages share state through Context, read input from InitObject and Session, and take
 * command output from Result. A stage that sets Error and returns Failed ends the run with that
 * error.
 */
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using SAL.Schema;
using CRUD.Models.FileBinding;
using CRUD.Core.Contract;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Process;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.IO;
using System;

namespace ELTATIX.Sources.PROCESS {
    [ELTATIX.Common.Definitions.Process.Process("System.Common.Files.UploadStart")]
    public class SystemCommonFilesUploadStart :
        BaseTypedProcess<SystemCommonFilesUploadStartInitObject, SystemCommonFilesUploadStartContext, SystemCommonFilesUploadStartProcessResult>,
        ELTATIX.Common.Definitions.Process.IProcessScript {

        public SystemCommonFilesUploadStart(JToken initObject, JObject session)
            : base(initObject, session) { }

        public override string Layer => "system";

        // Старт по умолчанию
        public StartDefinition Start() {
            var stage = new StartDefinition("Start");
            stage.GetNextStage = () => { return PrepareData; };
            return stage;
        }

        // Неудача — для отказа «наружу»
        public EndDefinition Failed() {
            var stage = new EndDefinition("Failed");
            // Returns the Error set by the failing stage: either FileArgumentsInvalid from
            // PrepareData or the remapped command error.
            stage.GetData = (stage) => { return FailedResult(Error); };
            return stage;
        }

        // Успех — возвращает FileId и адрес загрузки через SuccessResult
        public EndDefinition Success() {
            var stage = new EndDefinition("Success");
            stage.GetData = (stage) => {
                return SuccessResult<SystemCommonFilesUploadStartProcessResult>(
                    new SystemCommonFilesUploadStartProcessResult() {
                        FileId = Context.FileId,
                        UploadUrl = Context.UploadUrl,
                        ExpiresAt = Context.ExpiresAt,
                        MaxBytes = Context.MaxBytes
                    });
            };
            return stage;
        }

        // Подготовка — выбраны параметры загрузки
        public TransformDefinition PrepareData() {
            var stage = new TransformDefinition("Подготовка данных");

            stage.GetNextStage = () => {
                // Defaults: a null or blank Visibility becomes private, a null or blank Moderation
                // becomes none, and a null or empty Kinds becomes a single image kind.
                Context.Visibility = string.IsNullOrWhiteSpace(InitObject.Visibility) ? "private" : InitObject.Visibility;
                Context.Moderation = string.IsNullOrWhiteSpace(InitObject.Moderation) ? "none" : InitObject.Moderation;
                Context.Kinds = (InitObject.Kinds != null && InitObject.Kinds.Length > 0)
                    ? InitObject.Kinds : new[] { "image" };

                // Проверка согласованности — до брони в таблице
                if (Context.Visibility != "public" && Context.Visibility != "private") {
                    // The checks are case-sensitive, so Public is rejected. They run before the
                    // command, so no upload permission is requested with invalid arguments.
                    Error = SALError.Create("FileArgumentsInvalid",
                        "Видимость «" + Context.Visibility + "» — public или private");
                    return Failed;
                }
                if (Context.Moderation != "none" && Context.Moderation != "pending") {
                    Error = SALError.Create("FileArgumentsInvalid",
                        "Модерация «" + Context.Moderation + "» — none или pending");
                    return Failed;
                }

                // Видимость в хранилище: public только для публичного файла без модерации
                Context.StorageVisibility = (Context.Visibility == "public" &&
                                             Context.Moderation == "none")
                    ? "public" : "private";
                // Example: public with none is stored as public, public with pending is stored as
                // private, and private is stored as private whatever the moderation.
                return UploadPrepare;
            };

            return stage;
        }

        // UploadPrepare — разрешение на загрузку
        public CommandDefinition UploadPrepare() {
            var stage = new CommandDefinition("Разрешение на загрузку", "Files.Upload.Prepare");

            // Передача аргументов в команду
            stage.GetData = (stage) => {
                // The command gets StorageVisibility, not the requested Visibility; MaxSizeMb and
                // TtlMinutes pass through with no defaults applied here.
                return new {
                    Visibility = Context.StorageVisibility,
                    Kinds = Context.Kinds,
                    MaxSizeMb = InitObject.MaxSizeMb,
                    TtlMinutes = InitObject.TtlMinutes
                };
            };

            stage.GetNextStage = () => {
                // Запоминаем выданное разрешение в контексте
                Context.FileId = (string)Result["FileId"];
                Context.UploadUrl = (string)Result["UploadUrl"];
                Context.ExpiresAt = (DateTime)Result["ExpiresAt"];
                Context.MaxBytes = (long)Result["MaxBytes"];
                return BindingAdd;
            };

            // ValidationFailed переводится в прикладной код FileArgumentsInvalid
            stage.GetNextErrorStage = () => {
                // Any other error code returns null, so this stage picks no failure stage and
                // leaves the original Error unchanged.
                if (Error.Code != "ValidationFailed")
                    return null;
                Error = SALError.Create("FileArgumentsInvalid", Error.Message);
                return Failed;
            };

            return stage;
        }

        // BindingAdd — CRUD.Add в FileBinding
        public CRUDAdd<FileBindingEntity> BindingAdd() {
            var stage = new CRUDAdd<FileBindingEntity>("Записываем файл");

            stage.GetData = (stage) => {
                // The row keeps the requested Visibility, so public with pending is recorded here
                // as public while storage is private. A missing AuthId in the session gives a null
                // owner. The binding expires one day after the upload permission: a permission
                // ending at 10:00 gives a binding ending at 10:00 the next day.
                return new FileBindingEntity() {
                    FileId = Context.FileId,
                    Purpose = InitObject.Purpose,
                    OwnerAuthId = (long?)Session["AuthId"],
                    Status = "pending",
                    Visibility = Context.Visibility,
                    Moderation = Context.Moderation,
                    Kinds = Context.Kinds,
                    ExpiresAt = Context.ExpiresAt.AddDays(1)
                };
            };

            stage.GetNextStage = (CRUDModelResult<FileBindingEntity> result) => {
                // The add result is not inspected, so reaching this point always leads to Success.
                return Success;
            };

            return stage;
        }
    }
}
