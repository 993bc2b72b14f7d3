/*
 * Input for restarting a contour, naming it by its contour id.
 */
using CRUD.Models.Contour;


namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsContoursRestartInitObject
    {
        /// <summary>
        /// Идентификатор контура.
        /// </summary>
        public long ContourId { get; set; }
    }
}
