/*
 * Row shape of the front process handler table, keyed by a long Id, with two JSON array columns.
 */
using Newtonsoft.Json.Linq;
using SAL.CRUD.Core.Definitions;

namespace CRUD.FrontProcessHandler;

/// <summary>
/// Entity model to work with "generic.front_process_handlers" with table.
/// </summary>
public class FrontProcessHandlerEntity : IEntity<long>
{
    public long Id { get; set; }

    public string Layer { get; set; } = null!;

    public string? ApiUrl { get; set; }

    public string? Operation { get; set; }

    public string? Method { get; set; }

    public string? ApiVersion { get; set; }

    public string? ProcessName { get; set; }

    public int? Priority { get; set; }

    public string? HandlerType { get; set; }

    public long? NextProcess { get; set; }

    public bool SaveCompleted { get; set; }

    public bool SaveManual { get; set; }

    /// <summary>
    /// Stored as jsonb: the entity configuration writes the array out as text and parses it back on
    /// read.
    /// </summary>
    public JArray? CommandDto { get; set; }

    public JArray? ResultDto { get; set; }

}
