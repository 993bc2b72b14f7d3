/*
 * Holds the working context, result and error codes for creating a project contour. The context
 * and result share the same three fields: operation id, admin password blob and log name.
 * ContourBirthInFlight covers a create request made while an earlier one for the same contour is
 * still running.
 */
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    // Создание контура проекта.
    public class HubServersProjectsContoursCreateContext
    {
        public long OperationId { get; set; }
        public string AdminPasswordBlob { get; set; }
        public string LogName { get; set; }
    }

    public class HubServersProjectsContoursCreateProcessResult
    {
        public long OperationId { get; set; }
        public string AdminPasswordBlob { get; set; }
        public string LogName { get; set; }
    }

    public class HubServersProjectsContoursCreateErrors
    {
        [Description("Рождение контура уже идёт — дождитесь операции")]
        public const string ContourBirthInFlight = "ContourBirthInFlight";
        [Description("Контура нет — снесён или ссылка устарела")]
        public const string ContourNotFound = "ContourNotFound";
    }
}
