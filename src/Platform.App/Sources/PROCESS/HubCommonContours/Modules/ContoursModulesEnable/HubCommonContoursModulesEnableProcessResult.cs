namespace ELTATIX.Sources.PROCESS;

public class HubCommonContoursModulesEnableProcessResult
{
    /// <summary>
    /// Identifies the started operation. Use it together with LogName to follow its progress.
    /// </summary>
    public long OperationId { get; set; }

    /// <summary>Клиент может проверить себя — что читает нужный лог.</summary>
    public string? LogName { get; set; }

    /// <summary>С какой версией образа задеплоен модуль — для UI/сверки.</summary>
    public string? Version { get; set; }
}
