namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsContoursRestartProcessResult
    {
        /// <summary>
        /// Идентификатор журнальной записи операции.
        /// </summary>
        public long OperationId { get; set; }

        /// <summary>
        /// Хвост лога агента.
        /// </summary>
        public string LogTail { get; set; }
    }
}
