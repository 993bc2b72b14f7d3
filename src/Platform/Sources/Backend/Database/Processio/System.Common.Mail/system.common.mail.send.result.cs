using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS {
    /// <summary>
    /// Codes are plain strings compared by value, so changing a constant changes the code callers
    /// receive; Description holds the readable text.
    /// </summary>
    public class SystemCommonMailSendErrors {
        // Шаблон не найден
        [Description("Шаблона письма нет")]
        public const string MailTemplateNotFound = "MailTemplateNotFound";

        // Нет переменной шаблона — отказ, а не пустая подстановка
        [Description("В данных нет переменной шаблона")]
        public const string MailTemplateVariableMissing = "MailTemplateVariableMissing";

        // Попытки исчерпаны или планировщик не выдал номер
        [Description("Письмо не отправлено: попытки исчерпаны или планировщик отказал")]
        public const string MailNotSent = "MailNotSent";
    }
}
