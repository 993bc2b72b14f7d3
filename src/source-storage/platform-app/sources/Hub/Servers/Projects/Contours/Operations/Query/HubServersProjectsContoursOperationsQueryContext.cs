/*
 * Per-run state for the operations query, holding the operation entities it has retrieved.
 */
using CRUD.Models.ServerOperation;


namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsContoursOperationsQueryContext
    {
        /// <summary>
        /// Операции.
        /// </summary>
        public ServerOperationEntity[] Operations { get; set; }
    }
}
