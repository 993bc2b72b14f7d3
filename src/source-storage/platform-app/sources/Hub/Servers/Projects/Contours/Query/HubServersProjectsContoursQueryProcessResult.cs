using CRUD.Models.Contour;


namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// The result has the same array shape as the context's Contours.
    /// </summary>
    public class HubServersProjectsContoursQueryProcessResult
    {
        /// <summary>
        /// Массив контуров проекта.
        /// </summary>
        public ContourEntity[] Contours { get; set; }
    }
}
