/*
 * Data shapes for the single-file delete process: the input FileId, the file record kept in
 * context and returned as the result, and one error code with its description.
 */
using CRUD.Models.FileBinding;

namespace ELTATIX.Sources.PROCESS;

public class SystemFilesDeleteInitObject
{
    public string FileId { get; set; }
}

public class SystemFilesDeleteContext
{
    public FileBindingEntity File { get; set; }
}

public class SystemFilesDeleteProcessResult
{
    public FileBindingEntity File { get; set; }
}

public class SystemFilesDeleteErrors
{
    [System.ComponentModel.Description("Файла нет или он уже удалён")]
    public const string FileNotFound = "FileNotFound";
}
