namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Filled from the common removal result before Success reads it.
    /// </summary>
    public class HubServersProjectsContoursRemoveContext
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
