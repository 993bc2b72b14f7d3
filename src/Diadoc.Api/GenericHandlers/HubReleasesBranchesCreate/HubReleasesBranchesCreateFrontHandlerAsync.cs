/*
 * Declares the command "Hub.Releases.Branches.Create", which creates release branches. A static
 * config holds the command's request fields, result fields and error codes. The handler class has
 * no body: it passes that config and its Autofac scope to BaseFrontHandlerAsync, which supplies
 * all the behavior.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubReleasesBranchesCreate;

public static class HubReleasesBranchesCreateProcessConfig
{
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Releases.Branches.Create",
        HandlerType = "Async",
        ProcessName = "Hub.Releases.Branches.Create",
        CommandDto =
        [
            new PropertyConfig { Name = "ProjectId", Type = "long" },
            new PropertyConfig { Name = "Name", Type = "string" },
            new PropertyConfig { Name = "From", Type = "string" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "Name", Type = "string" },
            new PropertyConfig { Name = "From", Type = "string" },
            new PropertyConfig { Name = "Layers", Type = "JArray" }
        ],
        SaveManual = true,
        SaveCompleted = true,
        ErrorsDto =
        [
            new ErrorConfig { Code = "ProjectNotFound", Description = "Проекта нет — удалён или ссылка устарела" },
            new ErrorConfig { Code = "BranchNameInvalid", Description = "Платформа режет только ветки rel/{ver} и hotfix/*" },
            new ErrorConfig { Code = "BranchBaseInvalid", Description = "Ветка режется только от dev или master" },
            new ErrorConfig { Code = "ProjectHasNoLayers", Description = "У проекта нет слоёв с репозиторием" }
        ]
    };
}

/// <summary>
/// The attribute repeats the literal used for Method and ProcessName, so a rename has to touch all
/// three. It also marks the command Exposure.Public.
/// </summary>
[Command("Hub.Releases.Branches.Create", Exposure.Public)]
public class HubReleasesBranchesCreateFrontHandlerAsync(ILifetimeScope scope)
    : BaseFrontHandlerAsync(scope, HubReleasesBranchesCreateProcessConfig.Value);
