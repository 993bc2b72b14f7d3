/*
 * Carries the input for a contour removal, which is the contour's id.
 */
namespace ELTATIX.Sources.PROCESS;

public class HubCommonContoursRemoveInitObject
{
    public long ContourId { get; set; }
}
