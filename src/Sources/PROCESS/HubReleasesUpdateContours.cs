/*
 * Declares the data shapes for a process that works on one release and a set of contours: an input
 * naming the release and contour ids, a context holding loaded release, contour and project
 * entities with a queue of ids and a single current contour, a JSON result, and string error codes
 * whose Description attributes carry Russian message text.
 */
using System.ComponentModel;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Release;
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    public class HubReleasesUpdateContoursInitObject
    {
        public long ReleaseId { get; set; }
        public long[] ContourIds { get; set; }
    }

    public class HubReleasesUpdateContoursContext
    {
        public ReleaseEntity Release { get; set; }
        public ContourEntity[] Contours { get; set; }
        public ProjectEntity[] Projects { get; set; }
        /// <summary>
        /// Keeps contour ids as plain longs, separate from the loaded ContourEntity array above.
        /// </summary>
        public long[] ContourQueue { get; set; }
        public ContourEntity Contour { get; set; }
        /// <summary>
        /// Same JArray type as the result's Contours property.
        /// </summary>
        public JArray Started { get; set; }
    }

    public class HubReleasesUpdateContoursProcessResult
    {
        public JArray Contours { get; set; }
    }

    public class HubReleasesUpdateContoursErrors
    {
        /// <summary>
        /// Each constant's value equals its own name, so the code string matches the identifier,
        /// while Description holds the message.
        /// </summary>
        [Description("Релиза нет — удалён или ссылка устарела")]
        public const string ReleaseNotFound = "ReleaseNotFound";
        [Description("У релиза нет версий адаптеров — он собран до #31")]
        public const string ReleaseHasNoAdapters = "ReleaseHasNoAdapters";
        [Description("Релиз не собран — образов его адаптеров нет")]
        public const string ReleaseNotBuilt = "ReleaseNotBuilt";
        [Description("Не выбраны контуры")]
        public const string ContoursRequired = "ContoursRequired";
        [Description("Контура нет — снесён или ссылка устарела")]
        public const string ContourNotFound = "ContourNotFound";
        /// <summary>
        /// Per its text, a contour that is not dynamic gets its versions from release installation
        /// instead.
        /// </summary>
        [Description("Не dynamic-контур — ему версии ставит установка релиза")]
        public const string ContourNotDynamic = "ContourNotDynamic";
    }
}
