/*
 * Error code constants for the contour restart process, each with a human-readable description.
 */
using System.ComponentModel;


namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsContoursRestartErrors
    {
        [Description("Контура нет — снесён или ссылка устарела")]
        public const string ContourNotFound = "ContourNotFound";
    }
}
