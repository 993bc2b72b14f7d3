/*
 * Input for contour removal: the id of the contour to remove.
 */
namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsContoursRemoveInitObject
    {
        /// <summary>
        /// Идентификатор контура.
        /// </summary>
        public long ContourId { get; set; }
    }
}
