/*
 * Declares the request, working state, result and error codes for resolving a release that is
 * paused on a conflict. The request carries a decision and, optionally, the resolved files; the
 * result echoes the release and decision and lists what was pushed.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CRUD.Core.Contract;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Layer;
using CRUD.Models.Release;
using Newtonsoft.Json.Linq;
using SAL.Schema.Filters;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;
using ELTATIX.Sources.MODEL;

namespace ELTATIX.Sources.PROCESS
{
    public class HubReleasesConflictsResolveInitObject
    {
        [Required]
        public long ReleaseId { get; set; }

        [Required]
        public string Decision { get; set; } // continue | abort

        /// <summary>
        /// Resolved file contents; unlike the other two fields, this one is not marked Required.
        /// </summary>
        public ReleaseConflictFile[] Files { get; set; }
    }

    /// <summary>
    /// State for the resolve stages: the release, its conflict targets, the layers and repositories
    /// those targets name, the script arguments and the list of pushed names.
    /// </summary>
    public class HubReleasesConflictsResolveContext
    {
        public ReleaseEntity Release { get; set; }
        public JObject[] Targets { get; set; }
        public LayerEntity[] Layers { get; set; }
        public AdapterRepositoryEntity[] Repositories { get; set; }
        public string[] ScriptArgs { get; set; }
        public string[] Pushed { get; set; }
    }

    public class HubReleasesConflictsResolveProcessResult
    {
        public long ReleaseId { get; set; }
        public string Decision { get; set; }
        public string[] Pushed { get; set; }
    }

    /// <summary>
    /// Each value equals its constant's name. ReleaseNotFound and ReleaseNotInConflict repeat the
    /// same codes and descriptions used by the file-read process.
    /// </summary>
    public class HubReleasesConflictsResolveErrors
    {
        [Description("Релиза нет — удалён или ссылка устарела")]
        public const string ReleaseNotFound = nameof(ReleaseNotFound);

        [Description("Релиз не на паузе конфликта — решать нечего")]
        public const string ReleaseNotInConflict = nameof(ReleaseNotInConflict);

        [Description("Решение — continue или abort")]
        public const string DecisionInvalid = nameof(DecisionInvalid);

        [Description("Решены не все файлы конфликта или прислан файл не из конфликта")]
        public const string ConflictFilesMismatch = nameof(ConflictFilesMismatch);

        [Description("Ветка релиза ушла вперёд после записи конфликта — открыть конфликт заново")]
        public const string ConflictOutdated = nameof(ConflictOutdated);

        [Description("После решения остались неразрешённые файлы или маркеры конфликта — ничего не запушено")]
        public const string ConflictNotResolved = nameof(ConflictNotResolved);
    }
}
