using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Server;


namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsContoursRestartContext
    {
        /// <summary>
        /// Контур.
        /// </summary>
        public ContourEntity Contour { get; set; }

        /// <summary>
        /// Сервер контура.
        /// </summary>
        public ServerEntity Server { get; set; }

        /// <summary>
        /// Проект контура.
        /// </summary>
        public ProjectEntity Project { get; set; }

        /// <summary>
        /// Идентификатор журнальной записи операции.
        /// </summary>
        public long OperationId { get; set; }

        /// <summary>
        /// Лог агента и его хвост.
        /// </summary>
        public string LogFile { get; set; }
        public string LogTail { get; set; }
    }
}
