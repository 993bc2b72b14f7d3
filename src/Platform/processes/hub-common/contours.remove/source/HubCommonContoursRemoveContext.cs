/*
 * Holds the working state for removing one contour: the loaded contour, server and project, plus
 * operation id, log name and arguments.
 */
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;

namespace ELTATIX.Sources.PROCESS;

public class HubCommonContoursRemoveContext
{
    /// <summary>
    /// The null! initialisers only silence nullable warnings, so these references stay null until
    /// assigned.
    /// </summary>
    public ContourEntity Contour { get; set; } = null!;
    public ServerEntity Server { get; set; } = null!;
    public ProjectEntity Project { get; set; } = null!;
    public long OperationId { get; set; }
    public string LogName { get; set; } = null!;
    public string[] Args { get; set; } = null!;
}
