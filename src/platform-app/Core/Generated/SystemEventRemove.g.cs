#pragma warning disable CS1591
#pragma warning disable CS8632


namespace ELTATIX.Sources.PROCESS;

/// <summary>
/// Входной объект процесса SystemEventRemove
/// </summary>
public class SystemEventRemoveInitObject
{
    /// <summary>
    /// Имя события
    /// </summary>
    public string Name {get; set;}
}

/// <summary>
/// Контекст процесса SystemEventRemove
/// </summary>
public class SystemEventRemoveContext
{
    /// <summary>
    /// Черновик события
    /// </summary>
    public bool CatalogDraft {get; set;}
    /// <summary>
    /// Запись события
    /// </summary>
    public CRUD.Models.Event.EventEntity Event {get; set;}
    /// <summary>
    /// Запись удалена
    /// </summary>
    public bool RecordDeleted {get; set;}
}

/// <summary>
/// Результат процесса SystemEventRemove
/// </summary>
public class SystemEventRemoveProcessResult
{
    /// <summary>
    /// Имя события
    /// </summary>
    public string Name {get; set;}
    /// <summary>
    /// Запись события удалена
    /// </summary>
    public bool RecordDeleted {get; set;}
    /// <summary>
    /// Черновик удалён
    /// </summary>
    public bool CatalogDraftDeleted {get; set;}
}

/// <summary>
/// Бизнес-ошибки процесса SystemEventRemove
/// </summary>
public class SystemEventRemoveErrors
{
    /// <summary>
    /// Событие закоммичено в git — удаляется в разделе «Артефакты»
    /// </summary>
    [System.ComponentModel.Description("Событие закоммичено в git — удаляется в разделе «Артефакты»")]
    public const string EventCommitted = "EventCommitted";
    /// <summary>
    /// Событие будит процессы — сначала отпишите их
    /// </summary>
    [System.ComponentModel.Description("Событие будит процессы — сначала отпишите их")]
    public const string EventHasSubscriptions = "EventHasSubscriptions";
    /// <summary>
    /// Событие публикуют процессы — сначала уберите стадию события
    /// </summary>
    [System.ComponentModel.Description("Событие публикуют процессы — сначала уберите стадию события")]
    public const string EventHasPublishers = "EventHasPublishers";
    /// <summary>
    /// События нет — удалять нечего
    /// </summary>
    [System.ComponentModel.Description("События нет — удалять нечего")]
    public const string EventNotFound = "EventNotFound";
}
