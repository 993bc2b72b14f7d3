/*
 * Data shapes for a file moderation process. FileId and Decision are marked Required, while Reason
 * is optional. Context and result each carry a file record, and the errors class defines three
 * error codes, each with a Description attribute explaining when it applies.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CRUD.Core.Contract;
using CRUD.Models.FileBinding;
using Newtonsoft.Json;
namespace ELTATIX.Sources.PROCESS;

public class SystemFilesModerateInitObject
{
    [Required] public string FileId { get; set; }
    [Required] public string Decision { get; set; }
    public string Reason { get; set; }
}

public class SystemFilesModerateContext
{
    public FileBindingEntity File { get; set; }
}

public class SystemFilesModerateProcessResult
{
    public FileBindingEntity File { get; set; }
}

public class SystemFilesModerateErrors
{
    [Description("Файла нет или он удалён")] public const string FileNotFound = "FileNotFound";
    [Description("Решение модерации — approve или reject")] public const string FileArgumentsInvalid = "FileArgumentsInvalid";
    [Description("Файл ещё не загружен — одобрять нечего")] public const string FileNotUploaded = "FileNotUploaded";
}
