/*
 * Data shapes for checking a contour's status: the init object carries only the contour id, the
 * context holds contour, server and project entities plus containers as untyped JSON and an online
 * flag, and the result repeats both.
 */
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsContoursStatusInitObject
    {
        public long ContourId { get; set; }
    }

    public class HubServersProjectsContoursStatusContext
    {
        public CRUD.Models.Contour.ContourEntity Contour { get; set; }
        public CRUD.Models.Server.ServerEntity Server { get; set; }
        public CRUD.Models.Project.ProjectEntity Project { get; set; }

        public JToken Containers { get; set; }
        public bool Online { get; set; }
    }

    public class HubServersProjectsContoursStatusProcessResult
    {
        public bool Online { get; set; }
        public JToken Containers { get; set; }
    }
}
