/*
 * Carries the operation id and log name back as the removal result.
 */
namespace ELTATIX.Sources.PROCESS;

public class HubCommonContoursRemoveProcessResult
{
    public long OperationId { get; set; }
    public string LogName { get; set; } = null!;
}
