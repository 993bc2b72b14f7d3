/*
 * Output of the mail-send process, repeating the delivery fields kept in its context.
 */
namespace ELTATIX.Sources.PROCESS {
    public class SystemCommonMailSendProcessResult {
        // Сведения об отправке
        public long MailLogId { get; set; }
        public long RunId { get; set; }
        public string MailId { get; set; }
        public bool Waited { get; set; }
    }
}
