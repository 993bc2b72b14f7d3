/*
 * Plain data holders for one update step: an input with release and contour ids, a context that
 * carries the loaded entities plus operation, install and log details, a result returning install
 * and operation ids, and string error codes.
 */
using System.ComponentModel;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Release;
using CRUD.Models.Server;

namespace ELTATIX.Sources.PROCESS;

public class HubCommonContoursAdaptersUpdateInitObject
{
    public long ReleaseId { get; set; }
    public long ContourId { get; set; }
}

/// <summary>
/// Every property is settable and starts as null or zero until a caller fills it.
/// </summary>
public class HubCommonContoursAdaptersUpdateContext
{
    public ReleaseEntity Release { get; set; }

    public ContourEntity Contour { get; set; }

    public ServerEntity Server { get; set; }

    public ProjectEntity Project { get; set; }

    public long OperationId { get; set; }

    public long InstallId { get; set; }

    public string LogName { get; set; }

    public string LogFile { get; set; }
}

public class HubCommonContoursAdaptersUpdateProcessResult
{
    public long InstallId { get; set; }

    public long OperationId { get; set; }
}

public class HubCommonContoursAdaptersUpdateErrors
{
    /// <summary>
    /// Each code's string value equals its constant name, and the Description attribute attaches a
    /// human-readable message to it.
    /// </summary>
    [Description("Релиза нет — удалён или ссылка устарела")]
    public const string ReleaseNotFound = "ReleaseNotFound";
    [Description("Контура нет — снесён или ссылка устарела")]
    public const string ContourNotFound = "ContourNotFound";
}
