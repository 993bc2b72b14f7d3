/*
 * Input for querying the server operations recorded for one contour, given by its contour id.
 */
using CRUD.Models.ServerOperation;


namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsContoursOperationsQueryInitObject
    {
        /// <summary>
        /// Идентификатор контура.
        /// </summary>
        public long ContourId { get; set; }
    }
}
