/*
 * Output of the operations query: the operation entities for the requested contour.
 */
using CRUD.Models.ServerOperation;


namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsContoursOperationsQueryProcessResult
    {
        /// <summary>
        /// Операции.
        /// </summary>
        public ServerOperationEntity[] Operations { get; set; }
    }
}
