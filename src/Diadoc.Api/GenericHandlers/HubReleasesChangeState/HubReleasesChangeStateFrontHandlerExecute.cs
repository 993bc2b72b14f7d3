/*
 * Declares "Hub.Releases.ChangeState". HandlerType is "Execute", and to match it the handler
 * derives from BaseFrontHandlerExecute rather than the async base. The class takes its whole
 * behavior from that base plus this config.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubReleasesChangeState;

public static class HubReleasesChangeStateProcessConfig
{
    /// <summary>
    /// The request is Id, the target Status and a Comment, and none of them is flagged IsRequired.
    /// The result reports the new Status along with the string lists NeedsBackMerge, Reloaded,
    /// Conflicts and ImagesMarked. Per the error texts, a merge into master can stop on
    /// MergeConflict, to be retried with the merged transition. It can also stop on MergeGate when
    /// the release branch does not yet contain master.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Releases.ChangeState",
        HandlerType = "Execute",
        ProcessName = "Hub.Releases.ChangeState",
        CommandDto =
        [
            new PropertyConfig { Name = "Id", Type = "long" },
            new PropertyConfig { Name = "Status", Type = "string" },
            new PropertyConfig { Name = "Comment", Type = "string" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "Id", Type = "long" },
            new PropertyConfig { Name = "Status", Type = "string" },
            new PropertyConfig { Name = "NeedsBackMerge", Type = "string[]" },
            new PropertyConfig { Name = "Reloaded", Type = "string[]" },
            new PropertyConfig { Name = "Conflicts", Type = "string[]" },
            new PropertyConfig { Name = "ImagesMarked", Type = "List<string>" }
        ],
        SaveManual = true,
        SaveCompleted = true,
        ErrorsDto =
        [
            new ErrorConfig { Code = "ReleaseNotFound", Description = "Релиза нет — удалён или ссылка устарела" },
            new ErrorConfig { Code = "ReleaseTransitionDenied", Description = "Переход релиза из текущего статуса в запрошенный не разрешён" },
            new ErrorConfig { Code = "MergeConflict", Description = "Конфликты слияния релиза в master — разрешить и повторить переходом merged" },
            new ErrorConfig { Code = "MergeGate", Description = "Ветка релиза не содержит master — сначала подлив" }
        ]
    };
}

[Command("Hub.Releases.ChangeState", Exposure.Public)]
public class HubReleasesChangeStateFrontHandlerExecute(ILifetimeScope scope)
    : BaseFrontHandlerExecute(scope, HubReleasesChangeStateProcessConfig.Value);
