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
