/*
 * Input, context and result of the service update wrapper. The input names a contour, a service
 * and a version, and the context carries only the sub-process's operation id and log tail through
 * to the result.
 */
namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsContoursUpdateServiceInitObject
    {
        public long ContourId { get; set; }
        public string Service { get; set; }
        public string Version { get; set; }
    }

    public class HubServersProjectsContoursUpdateServiceContext
    {
        public long OperationId { get; set; }
        public string LogTail { get; set; }
    }

    public class HubServersProjectsContoursUpdateServiceProcessResult
    {
        public long OperationId { get; set; }
        public string LogTail { get; set; }
    }
}
