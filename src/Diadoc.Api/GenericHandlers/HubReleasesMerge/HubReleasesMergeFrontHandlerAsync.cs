/*
 * Declares the async command "Hub.Releases.Merge", which merges one branch into another across a
 * project's layers and, through its Code fields, across named code repositories. The body-less
 * handler passes this config and its Autofac scope to BaseFrontHandlerAsync.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubReleasesMerge;

public static class HubReleasesMergeProcessConfig
{
    /// <summary>
    /// The command fields come in two parallel groups: From, To, Base and Tag for the project's
    /// layers, and CodeFrom, CodeTo, CodeBase and CodeTag for the repositories listed in
    /// CodeRepositories. Gate and CodeCreate are nullable bools, so an omitted value can be told
    /// apart from false. No field is flagged IsRequired. The result gives per-layer outcomes in
    /// Layers and splits marks into Marked and MarkFailed. Per the error texts, From and To must
    /// differ, and both MergeGate and MergeConflict leave nothing pushed.
    /// </summary>
    public static readonly FrontProcessConfig Value = new FrontProcessConfig
    {
        Method = "Hub.Releases.Merge",
        HandlerType = "Async",
        ProcessName = "Hub.Releases.Merge",
        CommandDto =
        [
            new PropertyConfig { Name = "ProjectId", Type = "long" },
            new PropertyConfig { Name = "From", Type = "string" },
            new PropertyConfig { Name = "To", Type = "string" },
            new PropertyConfig { Name = "Base", Type = "string" },
            new PropertyConfig { Name = "Gate", Type = "bool?" },
            new PropertyConfig { Name = "Tag", Type = "string" },
            new PropertyConfig { Name = "CodeRepositories", Type = "string[]" },
            new PropertyConfig { Name = "CodeFrom", Type = "string" },
            new PropertyConfig { Name = "CodeTo", Type = "string" },
            new PropertyConfig { Name = "CodeBase", Type = "string" },
            new PropertyConfig { Name = "CodeTag", Type = "string" },
            new PropertyConfig { Name = "CodeCreate", Type = "bool?" }
        ],
        ResultDto =
        [
            new PropertyConfig { Name = "From", Type = "string" },
            new PropertyConfig { Name = "To", Type = "string" },
            new PropertyConfig { Name = "Tag", Type = "string" },
            new PropertyConfig { Name = "Layers", Type = "JArray" },
            new PropertyConfig { Name = "Marked", Type = "List<string>" },
            new PropertyConfig { Name = "MarkFailed", Type = "List<string>" }
        ],
        SaveManual = true,
        SaveCompleted = true,
        ErrorsDto =
        [
            new ErrorConfig { Code = "ProjectNotFound", Description = "Проекта нет — удалён или ссылка устарела" },
            new ErrorConfig { Code = "MergeBranchesInvalid", Description = "Для слияния нужны две разные ветки" },
            new ErrorConfig { Code = "ProjectHasNoLayers", Description = "У проекта нет слоёв с репозиторием" },
            new ErrorConfig { Code = "RepositoryNotFound", Description = "Репозитория нет в реестре кода" },
            new ErrorConfig { Code = "MergeGate", Description = "Ветка-источник не содержит базу — сначала подлив базы в источник; ничего не запушено" },
            new ErrorConfig { Code = "MergeConflict", Description = "Конфликты слияния — разрешить в ветке-источнике и повторить; ничего не запушено" }
        ]
    };
}

[Command("Hub.Releases.Merge", Exposure.Public)]
public class HubReleasesMergeFrontHandlerAsync(ILifetimeScope scope)
    : BaseFrontHandlerAsync(scope, HubReleasesMergeProcessConfig.Value);
