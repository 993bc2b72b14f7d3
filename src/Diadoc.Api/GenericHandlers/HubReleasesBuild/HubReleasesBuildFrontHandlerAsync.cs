/*
 * Declares the async command "Hub.Releases.Build". Its static config lists the inputs and outputs.
 * The handler has no body and hands that config and its Autofac scope to BaseFrontHandlerAsync.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubReleasesBuild;

public static class HubReleasesBuildProcessConfig
{
    /// <summary>
    /// ProjectId is the only field flagged IsRequired; Version, Branch, Notes and the long array
    /// Tasks carry no such flag. The result returns ReleaseId and ProcessId, and unlike most
    /// configs here no ErrorsDto is declared.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Releases.Build",
        HandlerType = "Async",
        ProcessName = "Hub.Releases.Build",
        CommandDto =
        [
            new PropertyConfig { Name = "ProjectId", Type = "long", IsRequired = true },
            new PropertyConfig { Name = "Version", Type = "string" },
            new PropertyConfig { Name = "Branch", Type = "string" },
            new PropertyConfig { Name = "Notes", Type = "string" },
            new PropertyConfig { Name = "Tasks", Type = "long[]" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "ReleaseId", Type = "long" },
            new PropertyConfig { Name = "ProcessId", Type = "long" }
        ],
        SaveManual = true,
        SaveCompleted = true
    };
}

[Command("Hub.Releases.Build", Exposure.Public)]
public class HubReleasesBuildFrontHandlerAsync(ILifetimeScope scope)
    : BaseFrontHandlerAsync(scope, HubReleasesBuildProcessConfig.Value);
