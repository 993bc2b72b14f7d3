namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Input for issuing a certificate to an existing contour. The contour is identified only by
    /// its Id; everything else is loaded from it.
    /// </summary>
    public class HubCommonContoursCertInitObject
    {
        /// <summary>
        /// Id контура, для которого выпускается сертификат
        /// </summary>
        public long ContourId { get; set; }
    }

    /// <summary>
    /// State passed between the certificate stages: the loaded contour with its server and project,
    /// plus the operation started on the server and its log name and arguments.
    /// </summary>
    public class
        HubCommonContoursCertContext
    {
        /// <summary>
        /// Контур
        /// </summary>
        public CRUD.Models.Contour.ContourEntity Contour { get; set; }

        /// <summary>
        /// Сервер контура
        /// </summary>
        public CRUD.Models.Server.ServerEntity Server { get; set; }

        /// <summary>
        /// Проект контура
        /// </summary>
        public CRUD.Models.Project.ProjectEntity Project { get; set; }

        /// <summary>
        /// Id операции на сервере
        /// </summary>
        public long OperationId { get; set; }

        /// <summary>
        /// Имя логов операции
        /// </summary>
        public string LogName { get; set; }

        /// <summary>
        /// Аргументы запуска операции
        /// </summary>
        public string[] Args { get; set; }
    }

    /// <summary>
    /// Returned to the caller so the started operation and its log can be found by Id and name.
    /// </summary>
    public class
        HubCommonContoursCertProcessResult
    {
        /// <summary>
        /// Id операции на сервере
        /// </summary>
        public long OperationId { get; set; }

        /// <summary>
        /// Имя логов запущенной операции
        /// </summary>
        public string LogName { get; set; }
    }

    /// <summary>
    /// Certificate error codes. Each value repeats its constant name, and the Description attribute
    /// carries the readable text for the code.
    /// </summary>
    public class HubCommonContoursCertErrors
    {
        /// <summary>
        /// Контура нет — снесён или ссылка устарела
        /// </summary>
        [System.ComponentModel.Description("Контура нет — снесён или ссылка устарела")]
        public const string ContourNotFound =
            "ContourNotFound";

        /// <summary>
        /// Сертификат не выпущен (DNS Beget или Let's Encrypt), контур работает на прежнем
        /// </summary>
        [System.ComponentModel.Description(
            "Сертификат не выпущен (DNS Beget или Let's Encrypt) — контур работает на прежнем, повтор кнопкой Certificate")]
        public const string CertIssueFailed =
            "CertIssueFailed";
    }
}
