using CRUD.Models.AdapterImage;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Release;
using CRUD.Models.Server;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS;

/// <summary>
/// InitObject перехода релиза в новое состояние.
/// </summary>
public class HubReleasesChangeStateInitObject {
    /// <summary>id релиза</summary>
    public long Id { get; set; }
    /// <summary>Переход в состояние релиза</summary>
    public string Status { get; set; }
    /// <summary>Комментарий</summary>
    public string Comment { get; set; }
}

/// <summary>
/// Снимок релиза и его окружения для перехода состояния.
/// </summary>
public class HubReleasesChangeStateContext {
    /// <summary>Релиз</summary>
    public ReleaseEntity Release { get; set; }
    /// <summary>Проект-владелец</summary>
    public ProjectEntity Project { get; set; }
    /// <summary>Очередь проекта</summary>
    public JArray LiveQueue { get; set; }
    /// <summary>Текущая задача</summary>
    public JObject CurrentTask { get; set; }
    /// <summary>Контур</summary>
    public ContourEntity Contour { get; set; }
    /// <summary>Сервер размещения</summary>
    public ServerEntity Server { get; set; }
    /// <summary>Очередь задач релиза</summary>
    public JArray ReleaseTasksQueue { get; set; }
    /// <summary>Ветки, не влитые обратно в master</summary>
    public string[] NeedsBackMerge { get; set; }
    /// <summary>Рекомендуемый спуск</summary>
    public string[] Reloaded { get; set; }
    /// <summary>Конфликты слияния</summary>
    public string[] Conflicts { get; set; }
    /// <summary>Спуск расхождений</summary>
    public JObject ReloadSummary { get; set; }
    /// <summary>Образы адаптеров текущих линий</summary>
    public AdapterImageEntity[] AdaptersCurrent { get; set; }
    /// <summary>Отмеченные образы</summary>
    public List<string> ImagesMarked { get; set; } = new List<string>();
}

/// <summary>
/// Итог перехода релиза: id, состояние и поля шлюза слияния.
/// </summary>
public class HubReleasesChangeStateProcessResult {
    /// <summary>id релиза</summary>
    public long Id { get; set; }
    /// <summary>Состояние релиза</summary>
    public string Status { get; set; }
    /// <summary>Ветки, не влитые обратно в master</summary>
    public string[] NeedsBackMerge { get; set; }
    /// <summary>Рекомендуемый спуск</summary>
    public string[] Reloaded { get; set; }
    /// <summary>Конфликты слияния</summary>
    public string[] Conflicts { get; set; }
    /// <summary>Отмеченные образы</summary>
    public List<string> ImagesMarked { get; set; }
}

/// <summary>
/// Имена ошибок процесса и их текст для пользователя.
/// </summary>
public class HubReleasesChangeStateErrors {
    /// <summary>Релиза нет — удалён или ссылка устарела</summary>
    [Description("Релиза нет — удалён или ссылка устарела")]
    public const string ReleaseNotFound = nameof(ReleaseNotFound);
    /// <summary>Запрошенный переход запрещён</summary>
    [Description("Переход релиза из текущего статуса в запрошенный не разрешён")]
    public const string ReleaseTransitionDenied = nameof(ReleaseTransitionDenied);
    /// <summary>Шлюз слияния вернул конфликт</summary>
    [Description("Конфликты слияния релиза в master — разрешить и повторить переходом merged")]
    public const string MergeConflict = nameof(MergeConflict);
    /// <summary>Ветка релиза не содержит master</summary>
    [Description("Ветка релиза не содержит master — сначала подлив")]
    public const string MergeGate = nameof(MergeGate);
}
