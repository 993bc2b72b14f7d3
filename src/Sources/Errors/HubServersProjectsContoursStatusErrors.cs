/*
 * Holds the error code for a contour status check; the constant's string value equals its own
 * name.
 */
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
    public class HubServersProjectsContoursStatusErrors
    {
        [Description("Контура нет — снесён или ссылка устарела")]
        public const string ContourNotFound = nameof(ContourNotFound);
    }
}
