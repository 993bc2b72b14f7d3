/*
 * Declares the async command "Hub.Releases.UpdateContours", which applies a release's adapter
 * versions to the chosen contours. The handler delegates to BaseFrontHandlerAsync with this config
 * and the Autofac scope.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubReleasesUpdateContours;

public static class HubReleasesUpdateContoursProcessConfig
{
    /// <summary>
    /// The command takes ReleaseId and a ContourIds array and returns a Contours JArray. Per the
    /// error texts, the release must have adapter versions and be built, and at least one contour
    /// must be chosen. Each chosen contour must exist and be dynamic, because other contours get
    /// their versions through release installation.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Releases.UpdateContours",
        HandlerType = "Async",
        ProcessName = "Hub.Releases.UpdateContours",
        CommandDto =
        [
            new PropertyConfig { Name = "ReleaseId", Type = "long" },
            new PropertyConfig { Name = "ContourIds", Type = "long[]" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "Contours", Type = "JArray" }
        ],
        SaveManual = true,
        SaveCompleted = true,
        ErrorsDto =
        [
            new ErrorConfig { Code = "ReleaseNotFound", Description = "Релиза нет — удалён или ссылка устарела" },
            new ErrorConfig { Code = "ReleaseHasNoAdapters", Description = "У релиза нет версий адаптеров — он собран до #31" },
            new ErrorConfig { Code = "ReleaseNotBuilt", Description = "Релиз не собран — образов его адаптеров нет" },
            new ErrorConfig { Code = "ContoursRequired", Description = "Не выбраны контуры" },
            new ErrorConfig { Code = "ContourNotFound", Description = "Контура нет — снесён или ссылка устарела" },
            new ErrorConfig { Code = "ContourNotDynamic", Description = "Не dynamic-контур — ему версии ставит установка релиза" }
        ]
    };
}

[Command("Hub.Releases.UpdateContours", Exposure.Public)]
public class HubReleasesUpdateContoursFrontHandlerAsync(ILifetimeScope scope)
    : BaseFrontHandlerAsync(scope, HubReleasesUpdateContoursProcessConfig.Value);
