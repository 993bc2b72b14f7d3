/*
 * Mutable state for enabling one contour module: the contour, a server, project and adapter image,
 * the module version, and operation tracking fields.
 */
using CRUD.Models.AdapterImage;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;

namespace ELTATIX.Sources.PROCESS;

public class HubCommonContoursModulesEnableContext
{
    /// <summary>
    /// Null until assigned, as are the other reference properties here.
    /// </summary>
    public ContourEntity? Contour { get; set; }

    public ServerEntity? Server { get; set; }

    public ProjectEntity? Project { get; set; }

    public AdapterImageEntity? Image { get; set; }

    /// <summary>Выбрана при инициализации; иначе — текущая версия образа в реестре.</summary>
    public string? Version { get; set; }

    public long OperationId { get; set; }

    public string? LogName { get; set; }
}
