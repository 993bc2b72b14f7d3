/*
 * Input, shared state and result of the contour stop process. The input is only the contour id.
 * The context holds the loaded records, the operation id and the log data, filled stage by stage,
 * and the result returns the operation id and the log tail.
 */
namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsContoursStopInitObject
    {
        public long ContourId { get; set; }
    }

    public class HubServersProjectsContoursStopContext
    {
        public CRUD.Models.Contour.ContourEntity Contour { get; set; }
        public CRUD.Models.Server.ServerEntity Server { get; set; }
        public CRUD.Models.Project.ProjectEntity Project { get; set; }

        public long OperationId { get; set; }

        public string LogFile { get; set; }
        public string LogTail { get; set; }
    }

    public class HubServersProjectsContoursStopProcessResult
    {
        public long OperationId { get; set; }
        public string LogTail { get; set; }
    }
}
