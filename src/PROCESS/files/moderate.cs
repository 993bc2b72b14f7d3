/*
 * Declares the input, context, result and error codes for moderating a file binding. FileId and
 * Decision are required, and Reason is optional.
 */
using CRUD.Core.Contract;
using CRUD.Models.FileBinding;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemCommonFilesModerateInitObject
    {
        [Required]
        public string FileId { get; set; }
        [Required]
        public string Decision { get; set; }
        public string Reason { get; set; }
    }

    public class SystemCommonFilesModerateContext
    {
        public FileBindingEntity Binding { get; set; }
        public string Moderation { get; set; }
        public string StorageVisibility { get; set; }
    }

    public class SystemCommonFilesModerateProcessResult
    {
        public FileBindingEntity File { get; set; }
    }

    /// <summary>
    /// Error code constants, each with a Description attribute giving its meaning. FileNotFound has
    /// the same string the delete process raises.
    /// </summary>
    public class SystemCommonFilesModerateErrors
    {
        [Description("Файла нет или он удалён")]
        public const string FileNotFound = "FileNotFound";

        /// <summary>
        /// Its description ties this code to a Decision other than approve or reject.
        /// </summary>
        [Description("Решение модерации — approve или reject")]
        public const string FileArgumentsInvalid = "FileArgumentsInvalid";

        [Description("Файл ещё не загружен — одобрять нечего")]
        public const string FileNotUploaded = "FileNotUploaded";
    }
}
