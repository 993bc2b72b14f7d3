using CRUD.Models.Contour;


namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Input for the contours query: the server and project to list.
    /// </summary>
    public class HubServersProjectsContoursQueryInitObject
    {
        /// <summary>
        /// Идентификатор сервера.
        /// </summary>
        public long ServerId { get; set; }
        /// <summary>
        /// Идентификатор проекта.
        /// </summary>
        public long ProjectId { get; set; }
    }
}
