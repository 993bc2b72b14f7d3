using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS {
    /// <summary>
    /// To and Template are required; Data, Wait and Retry may be omitted, with Wait nullable so
    /// absence differs from false.
    /// </summary>
    public class SystemCommonMailSendInitObject {
        // Адрес получателя
        [Required]
        public string To { get; set; }

        // Код шаблона
        [Required]
        public string Template { get; set; }

        // Данные для переменных шаблона
        public JObject Data { get; set; }

        // Дождаться ли итоговой попытки
        public bool? Wait { get; set; }

        // Параметры повторов
        public JObject Retry { get; set; }
    }
}
