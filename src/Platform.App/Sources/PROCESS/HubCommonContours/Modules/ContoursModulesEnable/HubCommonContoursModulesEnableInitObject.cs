using System.ComponentModel.DataAnnotations;

namespace ELTATIX.Sources.PROCESS;

public class HubCommonContoursModulesEnableInitObject
{
    [Required]
    public long ContourId { get; set; }

    /// <summary>
    /// Must name a known contour module; otherwise ModuleUnknown applies.
    /// </summary>
    [Required]
    public string Module { get; set; }

    /// <summary>Необязательно: без него — текущая версия образа в реестре.</summary>
    public string? Version { get; set; }
}
