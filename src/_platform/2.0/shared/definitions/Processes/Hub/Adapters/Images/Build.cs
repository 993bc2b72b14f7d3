using System;
using System.ComponentModel;
using CRUD.Core.Contract;
using CRUD.Models.AdapterImage;
using CRUD.Models.AdapterImageBuild;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Issue;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using ELTATIX.Common.Definitions.Process;
using Stage = ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Input for building an image. IssueId is nullable, so an input may omit the issue. The image
    /// is identified by its registry name, not by an id.
    /// </summary>
    public class HubAdaptersImagesBuildInitObject
    {
        /// <summary>
        /// Имя образа из реестра
        /// </summary>
        public string Image { get; set; }
        /// <summary>
        /// Задача основания — id записи Issue
        /// </summary>
        public long? IssueId { get; set; }
        /// <summary>
        /// Имя ветки — только из веток задачи основания
        /// </summary>
        public string Branch { get; set; }
        /// <summary>
        /// Версия сборки, например 1.2.8 — компилируется код ровно этой версией
        /// </summary>
        public string Version { get; set; }
    }
    /// <summary>
    /// Context and result both hold the same build record type, so the success result can hand back
    /// the record kept in the context.
    /// </summary>
    public class HubAdaptersImagesBuildContext
    {
        /// <summary>
        /// Запись сборки (surrogate key)
        /// </summary>
        public AdapterImageBuildEntity Build { get; set; }
    }
    public class HubAdaptersImagesBuildProcessResult
    {
        /// <summary>
        /// Запись сборки (surrogate key)
        /// </summary>
        public AdapterImageBuildEntity Build { get; set; }
    }
    /// <summary>
    /// Error codes for a build. For ImageBuildFailed, the build record itself is kept with a failed
    /// state and nothing is published.
    /// </summary>
    public class HubAdaptersImagesBuildErrors
    {
        [Description("Образа нет в реестре кода")]
        public const string ImageNotFound = "ImageNotFound";
        [Description("Задачи нет — удалена или ссылка устарела")]
        public const string TaskNotFound = "TaskNotFound";
        [Description("Задача ещё не в работе — веток задачи нет")]
        public const string TaskNotStarted = "TaskNotStarted";
        [Description("Сборка не прошла (ошибка компиляции, версия занята) — запись сборки failed, ничего не опубликовано")]
        public const string ImageBuildFailed = "ImageBuildFailed";
    }
}
