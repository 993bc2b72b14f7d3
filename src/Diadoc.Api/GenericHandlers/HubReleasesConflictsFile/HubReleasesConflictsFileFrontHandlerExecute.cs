/*
 * Declares "Hub.Releases.Conflicts.File", an Execute-type command whose result carries three
 * versions of one conflicted file of a release. The body-less class passes this config and its
 * Autofac scope to BaseFrontHandlerExecute.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubReleasesConflictsFile;

public static class HubReleasesConflictsFileProcessConfig
{
    /// <summary>
    /// All three inputs (ReleaseId, Target and Path) are flagged IsRequired, and result fields with
    /// the same names are declared. Base, Ours and Theirs are strings, and each has its own Exists
    /// bool beside it, which lets a caller tell a missing side from an empty one. Per the error
    /// texts, the release must be paused on a conflict, and the path must be one of that conflict's
    /// files.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Releases.Conflicts.File",
        HandlerType = "Execute",
        ProcessName = "Hub.Releases.Conflicts.File",
        CommandDto =
        [
            new PropertyConfig { Name = "ReleaseId", Type = "long", IsRequired = true },
            new PropertyConfig { Name = "Target", Type = "string", IsRequired = true },
            new PropertyConfig { Name = "Path", Type = "string", IsRequired = true }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "ReleaseId", Type = "long" },
            new PropertyConfig { Name = "Target", Type = "string" },
            new PropertyConfig { Name = "Path", Type = "string" },
            new PropertyConfig { Name = "Base", Type = "string" },
            new PropertyConfig { Name = "Ours", Type = "string" },
            new PropertyConfig { Name = "Theirs", Type = "string" },
            new PropertyConfig { Name = "BaseExists", Type = "bool" },
            new PropertyConfig { Name = "OursExists", Type = "bool" },
            new PropertyConfig { Name = "TheirsExists", Type = "bool" }
        ],
        SaveManual = true,
        SaveCompleted = true,
        ErrorsDto =
        [
            new ErrorConfig { Code = "ReleaseNotFound", Description = "Релиза нет — удалён или ссылка устарела" },
            new ErrorConfig { Code = "ReleaseNotInConflict", Description = "Релиз не на паузе конфликта — решать нечего" },
            new ErrorConfig { Code = "ConflictFileNotFound", Description = "Такого файла в конфликте релиза нет" }
        ]
    };
}

[Command("Hub.Releases.Conflicts.File", Exposure.Public)]
public class HubReleasesConflictsFileFrontHandlerExecute(ILifetimeScope scope)
    : BaseFrontHandlerExecute(scope, HubReleasesConflictsFileProcessConfig.Value);
