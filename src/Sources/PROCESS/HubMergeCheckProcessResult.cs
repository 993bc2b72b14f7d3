/*
 * Holds a release merge check's result and the error codes it can report. Each code's string value
 * equals its own constant name, and a Description attribute attaches a Russian readable message to
 * it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ELTATIX.Sources.MODEL;

namespace ELTATIX.Sources.PROCESS
{
    public class HubReleasesMergeCheckProcessResult
    {
        public string Base { get; set; }
        public bool Ok { get; set; }
        public List<MergeCheckRow> Rows { get; set; }
    }

    /// <summary>
    /// Constants are used instead of an enum, so each code is a plain string that reads the same as
    /// its name.
    /// </summary>
    public class HubReleasesMergeCheckErrors
    {
        [Description("Задач с такими номерами нет")]
        public const string ReleaseTasksUnknown = nameof(ReleaseTasksUnknown);

        [Description("Проверяются задачи проекта, взятые в работу (с веткой)")]
        public const string ReleaseTasksNotReady = nameof(ReleaseTasksNotReady);

        /// <summary>
        /// Per its description, hotfix tasks branched from master and regular tasks branched from
        /// dev cannot go into one release.
        /// </summary>
        [Description("Хотфиксы (от master) и обычные задачи (от dev) в один релиз не собираются")]
        public const string ReleaseTasksMixed = nameof(ReleaseTasksMixed);

        [Description("У проекта нет слоёв с репозиторием")]
        public const string ProjectHasNoLayers = nameof(ProjectHasNoLayers);
    }
}
