namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Copied field by field from Context when the Success stage runs.
    /// </summary>
    public class HubServersProjectsContoursRemoveProcessResult
    {
        /// <summary>
        /// Идентификатор операции.
        /// </summary>
        public long OperationId { get; set; }
        /// <summary>
        /// Имя лога.
        /// </summary>
        public string LogName { get; set; }
    }
}
