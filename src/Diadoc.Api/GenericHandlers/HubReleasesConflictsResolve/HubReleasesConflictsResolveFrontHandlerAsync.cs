/*
 * Declares the async command "Hub.Releases.Conflicts.Resolve". It uses the same
 * ReleaseNotInConflict code and the same Target/Path pair as Hub.Releases.Conflicts.File.
 * BaseFrontHandlerAsync runs it from this config with the given Autofac scope.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubReleasesConflictsResolve;

public static class HubReleasesConflictsResolveProcessConfig
{
    /// <summary>
    /// ReleaseId and Decision are required. Files is an array of ReleaseConflictFile, whose nested
    /// Properties give each entry a Target, a Path, a Content string and a Deleted flag. Per the
    /// error texts, Decision must be continue or abort, and the files sent must match the
    /// conflict's set exactly. The request is also rejected if the branch has moved since the
    /// conflict was recorded, and leftover markers stop the push entirely. The result lists the
    /// targets that were Pushed.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Releases.Conflicts.Resolve",
        HandlerType = "Async",
        ProcessName = "Hub.Releases.Conflicts.Resolve",
        CommandDto =
        [
            new PropertyConfig { Name = "ReleaseId", Type = "long", IsRequired = true },
            new PropertyConfig { Name = "Decision", Type = "string", IsRequired = true },
            new PropertyConfig
            {
                Name = "Files",
                Type = "ReleaseConflictFile[]",
                Properties =
                [
                    new PropertyConfig { Name = "Target", Type = "string" },
                    new PropertyConfig { Name = "Path", Type = "string" },
                    new PropertyConfig { Name = "Content", Type = "string" },
                    new PropertyConfig { Name = "Deleted", Type = "bool" }
                ]
            }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "ReleaseId", Type = "long" },
            new PropertyConfig { Name = "Decision", Type = "string" },
            new PropertyConfig { Name = "Pushed", Type = "string[]" }
        ],
        SaveManual = true,
        SaveCompleted = true,
        ErrorsDto =
        [
            new ErrorConfig { Code = "ReleaseNotFound", Description = "Релиза нет — удалён или ссылка устарела" },
            new ErrorConfig { Code = "ReleaseNotInConflict", Description = "Релиз не на паузе конфликта — решать нечего" },
            new ErrorConfig { Code = "DecisionInvalid", Description = "Решение — continue или abort" },
            new ErrorConfig { Code = "ConflictFilesMismatch", Description = "Решены не все файлы конфликта или прислан файл не из конфликта" },
            new ErrorConfig { Code = "ConflictOutdated", Description = "Ветка релиза ушла вперёд после записи конфликта — открыть конфликт заново" },
            new ErrorConfig { Code = "ConflictNotResolved", Description = "После решения остались неразрешённые файлы или маркеры конфликта — ничего не запушено" }
        ]
    };
}

[Command("Hub.Releases.Conflicts.Resolve", Exposure.Public)]
public class HubReleasesConflictsResolveFrontHandlerAsync(ILifetimeScope scope)
    : BaseFrontHandlerAsync(scope, HubReleasesConflictsResolveProcessConfig.Value);
