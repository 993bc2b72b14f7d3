/*
 * Error code for the contour service update process when the contour record does not exist.
 */
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsContoursUpdateServiceErrors
    {
        [Description("Контура нет — снесён или ссылка устарела")]
        public const string ContourNotFound = nameof(ContourNotFound);
    }
}
