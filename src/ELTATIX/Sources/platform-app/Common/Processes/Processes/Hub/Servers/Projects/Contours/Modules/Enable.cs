/*
 * Describes the request, context, result and error codes for enabling a module on a contour. Only
 * ContourId and Module are marked Required, so Version may be left empty. The context and result
 * both carry a Version alongside the operation id and log name.
 */
using Newtonsoft.Json.Linq;
using System.Dynamic;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Process;
using System;
using System.ComponentModel.DataAnnotations;
using Description = System.ComponentModel.DescriptionAttribute;

namespace ELTATIX.Sources.PROCESS
{
    // Модули контура.
    public class HubServersProjectsContoursModulesEnableInitObject
    {
        [Required]
        public long ContourId { get; set; }
        [Required]
        public string Module { get; set; }
        /// <summary>
        /// Per ModuleVersionMissing, an empty Version falls back to the image's current tag in the
        /// registry and fails if that tag does not exist yet.
        /// </summary>
        public string Version { get; set; }     // тег образа из реестра
    }

    public class HubServersProjectsContoursModulesEnableContext
    {
        public long OperationId { get; set; }
        public string LogName { get; set; }
        /// <summary>
        /// Holds the version in effect, which may come from the registry rather than from the
        /// request.
        /// </summary>
        public string Version { get; set; }
    }

    public class HubServersProjectsContoursModulesEnableProcessResult
    {
        public long OperationId { get; set; }
        public string LogName { get; set; }
        public string Version { get; set; }
    }

    public class HubServersProjectsContoursModulesEnableErrors
    {
        [Description("Контура нет — снесён или ссылка устарела")]
        public const string ContourNotFound = "ContourNotFound";
        /// <summary>
        /// The description names files as the only module that exists.
        /// </summary>
        [Description("Такого модуля контура нет (есть: files)")]
        public const string ModuleUnknown = "ModuleUnknown";
        [Description("Версия модуля не указана, а текущей версии у образа в реестре ещё нет")]
        public const string ModuleVersionMissing = "ModuleVersionMissing";
    }
}
