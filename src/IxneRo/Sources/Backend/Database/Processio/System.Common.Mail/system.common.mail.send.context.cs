/*
 * Mutable state shared across the mail-send stages: the template found, the built subject and
 * bodies, the delivery identifiers, and a failure code with its message.
 */
using CRUD.Models.MailTemplate;

namespace ELTATIX.Sources.PROCESS {
    public class SystemCommonMailSendContext {
        // Найденный шаблон
        public MailTemplateEntity Template { get; set; }

        // Собранное письмо
        public string Subject { get; set; }
        public string Html { get; set; }
        public string Text { get; set; }

        // Сведения об отправке
        public long MailLogId { get; set; }
        public long RunId { get; set; }
        public string MailId { get; set; }
        public bool Waited { get; set; }

        // Прикладной код и пояснение неудачи
        public string FailCode { get; set; }
        public string FailMessage { get; set; }
    }
}
