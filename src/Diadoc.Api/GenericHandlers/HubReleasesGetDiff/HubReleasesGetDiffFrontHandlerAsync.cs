/*
 * Declares the async command "Hub.Releases.GetDiff", which returns the before and after text of
 * one file in one layer of a release. The handler class only forwards its Autofac scope and this
 * config to BaseFrontHandlerAsync.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubReleasesGetDiff;

public static class HubReleasesGetDiffProcessConfig
{
    /// <summary>
    /// The inputs ReleaseId, Layer and Path carry no IsRequired flag. The result pairs BaseCommit
    /// and HeadCommit with the Before and After contents. Unlike the other Hub.Releases configs
    /// here, only SaveManual is set, so SaveCompleted keeps whatever default FrontProcessConfig
    /// gives it. Per the error texts, the release needs a recorded change set, the layer must have
    /// changed and the path must be part of that layer's changes. The layer also needs Repo,
    /// BaseCommit and HeadCommit.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Releases.GetDiff",
        HandlerType = "Async",
        ProcessName = "Hub.Releases.GetDiff",
        CommandDto =
        [
            new PropertyConfig { Name = "ReleaseId", Type = "long" },
            new PropertyConfig { Name = "Layer", Type = "string" },
            new PropertyConfig { Name = "Path", Type = "string" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "Layer", Type = "string" },
            new PropertyConfig { Name = "Path", Type = "string" },
            new PropertyConfig { Name = "BaseCommit", Type = "string" },
            new PropertyConfig { Name = "HeadCommit", Type = "string" },
            new PropertyConfig { Name = "Before", Type = "string" },
            new PropertyConfig { Name = "After", Type = "string" }
        ],
        SaveManual = true,
        ErrorsDto =
        [
            new ErrorConfig { Code = "ReleaseNotFound", Description = "Релиза нет — удалён или ссылка устарела" },
            new ErrorConfig { Code = "NoArtifactChanges", Description = "У релиза нет состава изменений — собран до вкладки Changes" },
            new ErrorConfig { Code = "LayerNotChanged", Description = "Слой в релизе не менялся" },
            new ErrorConfig { Code = "PathNotInRelease", Description = "Файл не входит в изменения слоя релиза" },
            new ErrorConfig { Code = "DiffBoundsMissing", Description = "У слоя нет границ сравнения (Repo/BaseCommit/HeadCommit)" }
        ]
    };
}

[Command("Hub.Releases.GetDiff", Exposure.Public)]
public class HubReleasesGetDiffFrontHandlerAsync(ILifetimeScope scope)
    : BaseFrontHandlerAsync(scope, HubReleasesGetDiffProcessConfig.Value);
