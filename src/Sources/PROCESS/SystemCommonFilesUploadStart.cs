/*
 * Declares the input, working context, result and error-code types for starting a file upload.
 * Callers give the purpose, visibility, moderation state, allowed kinds, size limit and lifetime,
 * and they get back a file id, an upload URL, its expiry and the byte limit.
 */
using System;
using System.ComponentModel;
using ELTATIX.Common;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Process;
using CRUD.Core.Contract;
using ELTATIX.Script.Helpers;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using System.ComponentModel.DataAnnotations;
using SAL.Schema.Filters;
using CRUD.Models.FileBinding;


namespace ELTATIX.Sources.PROCESS
{
    public class SystemCommonFilesUploadStartInitObject
    {
        /// <summary>
        /// Purpose is the only field marked required. Every other input may be left out.
        /// </summary>
        [Required]
        public string Purpose { get; set; }

        // private | public
        public string Visibility { get; set; }

        // none | approved | rejected
        public string Moderation { get; set; }

        public string[] Kinds { get; set; }

        // потолок размера в мегабайтах
        public int? MaxSizeMb { get; set; }

        /// <summary>
        /// Both limits are nullable, so null means the caller supplied no value.
        /// </summary>
        public int? TtlMinutes { get; set; }
    }

    public class SystemCommonFilesUploadStartContext
    {
        public string Visibility { get; set; }

        public string Moderation { get; set; }

        public string[] Kinds { get; set; }

        /// <summary>
        /// Kept apart from Visibility so the storage setting can differ from the one requested for
        /// the binding.
        /// </summary>
        public string StorageVisibility { get; set; }

        public string FileId { get; set; }

        public string UploadUrl { get; set; }

        public DateTime ExpiresAt { get; set; }

        public long MaxBytes { get; set; }
    }

    public class SystemCommonFilesUploadStartProcessResult
    {
        public string FileId { get; set; }

        public string UploadUrl { get; set; }

        public DateTime ExpiresAt { get; set; }

        // потолок размера файла в байтах
        public long MaxBytes { get; set; }
    }

    public class SystemCommonFilesUploadStartErrors
    {
        /// <summary>
        /// The constant's value matches its name, and that string is the error code callers compare
        /// against.
        /// </summary>
        [Description("Неверные параметры загрузки: видимость, модерация, виды или потолок")]
        public const string FileArgumentsInvalid = "FileArgumentsInvalid";
    }
}
