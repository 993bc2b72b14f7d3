using CRUD.Core.Contract;
using CRUD.Models.AdapterRepository;
using CRUD.Models.Layer;
using CRUD.Models.Project;
using CRUD.Models.ProjectLayer;
using Newtonsoft.Json.Linq;
using SAL.Abstractions;
using System.ComponentModel;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS;

/// <summary>
/// Input of the merge process. The nullable Gate and CodeCreate separate "not given" from false,
/// and their summaries treat an absent value as off. Empty Base, Tag, CodeTo, CodeBase and CodeTag
/// mean an automatic choice. An empty CodeRepositories means every repository of the project.
/// </summary>
public class HubCommonReleasesMergeInitObject
{
    public long ProjectId { get; set; }
    /// <summary>Ветка-источник</summary>
    public string From { get; set; }
    /// <summary>Ветка-приёмник</summary>
    public string To { get; set; }
    /// <summary>Ветка предыдущего релиза для динамики; пусто — авто</summary>
    public string Base { get; set; }
    /// <summary>Гейт: упреждающий подлив приёмника в источник; по умолчанию — выключен</summary>
    public bool? Gate { get; set; }
    /// <summary>Тег для пометки слияния слоёв; пусто — авто</summary>
    public string Tag { get; set; }
    /// <summary>Подмножество репозиториев проекта (имена); пусто — все</summary>
    public string[] CodeRepositories { get; set; }
    /// <summary>Код: ветка-источник</summary>
    public string CodeFrom { get; set; }
    /// <summary>Код: ветка-приёмник; пусто — как у слоёв</summary>
    public string CodeTo { get; set; }
    /// <summary>Код: база; пусто — авто</summary>
    public string CodeBase { get; set; }
    /// <summary>Код: тег; пусто — авто</summary>
    public string CodeTag { get; set; }
    /// <summary>Код: разрешить завести приёмник или источник — по умолчанию выключено</summary>
    public bool? CodeCreate { get; set; }
}

/// <summary>
/// State carried between the stages of one merge run. Gate is a plain bool here, so a null input
/// flag has to be turned into a value before it is stored.
/// </summary>
public class HubCommonReleasesMergeContext
{
    public ProjectEntity Project { get; set; }
    public long[] LayerIds { get; set; }

    public LayerEntity[] Layers { get; set; }

    /// <summary>Репозитории активного реестра (по именам)</summary>
    public AdapterRepositoryEntity[] Repositories { get; set; }

    /// <summary>База: тег предыдущего релиза (если есть)</summary>
    public string Base { get; set; }

    /// <summary>Гейт включён → упреждающий подлив приёмника в источник</summary>
    public bool Gate { get; set; }
    public JArray Merged { get; set; }

    /// <summary>Конфликты слияния</summary>
    public JArray Conflicts { get; set; }
    public JArray ConflictTargets { get; set; }
    public string[] GateFailed { get; set; }
    public string[] UpToDate { get; set; }
    public string[] ChangedLayers { get; set; }

    /// <summary>Расставленные на приёмнике теги</summary>
    public System.Collections.Generic.List<string> Marked { get; set; } = new();

    /// <summary>Слои, не получившие тег</summary>
    public System.Collections.Generic.List<string> MarkFailed { get; set; } = new();

}

/// <summary>
/// Outcome returned to the caller. Marked and MarkFailed have no initializer here, so they stay
/// null unless the process assigns them. The context versions start as empty lists.
/// </summary>
public class HubCommonReleasesMergeProcessResult
{
    public string From { get; set; }
    public string To { get; set; }
    /// <summary>Тег для приёмника</summary>
    public string Tag { get; set; }
    /// <summary>Что сделано с веткой приёмника</summary>
    public JArray Layers { get; set; }

    /// <summary>Расставленные на приёмнике теги</summary>
    public System.Collections.Generic.List<string> Marked { get; set; }

    /// <summary>Слои, не получившие тег</summary>
    public System.Collections.Generic.List<string> MarkFailed { get; set; }
}

/// <summary>
/// Error codes of the merge. With nameof, each constant's value equals its own name, so renaming a
/// constant changes the code callers see. The Description text is the message shown for it.
/// </summary>
public class HubCommonReleasesMergeErrors
{
    [Description("Проекта нет — удалён или ссылка устарела")]
    public const string ProjectNotFound = nameof(ProjectNotFound);

    [Description("Для слияния нужны две разные ветки")]
    public const string MergeBranchesInvalid = nameof(MergeBranchesInvalid);

    [Description("У проекта нет слоёв с репозиторием")]
    public const string ProjectHasNoLayers = nameof(ProjectHasNoLayers);

    [Description("Репозитория нет в реестре кода")]
    public const string RepositoryNotFound = nameof(RepositoryNotFound);

    [Description("Ветка-источник не содержит базу — сначала подлив базы в источник; ничего не запушено")]
    public const string MergeGate = nameof(MergeGate);

    [Description("Конфликты слияния — разрешить в ветке-источнике и повторить; ничего не запушено")]
    public const string MergeConflict = nameof(MergeConflict);
}
