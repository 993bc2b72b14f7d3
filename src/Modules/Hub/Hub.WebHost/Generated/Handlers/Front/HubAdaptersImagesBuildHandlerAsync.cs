/*
 * Declares the settings for the external "Hub.Adapters.Images.Build" command and a front handler
 * class that passes them, together with the Autofac lifetime scope, to BaseFrontHandlerAsync. The
 * config lists the build inputs, a single Build result field and four error codes, and keeps the
 * same SaveManual and SaveCompleted flags as the Add command.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;
using System;

namespace GenericHandlers.HubAdaptersImagesBuild
{
    public static class HubAdaptersImagesBuildProcessConfig
    {
        /// <summary>
        /// IssueId is a nullable long, so a build request may omit the task. The TaskNotFound and
        /// TaskNotStarted errors relate to that task. ImageBuildFailed describes the failed build
        /// record and notes that nothing is published.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Adapters.Images.Build",
            HandlerType = "Async",
            ProcessName = "Hub.Adapters.Images.Build",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new PropertyConfig { Name = "Image", Type = "string" },
                new PropertyConfig { Name = "IssueId", Type = "long?" },
                new PropertyConfig { Name = "Branch", Type = "string" },
                new PropertyConfig { Name = "Version", Type = "string" },
            },
            ResultDto = new[]
            {
                new PropertyConfig { Name = "Build", Type = "AdapterImageBuildEntity" },
            },
            ErrorsDto = new[]
            {
                new ErrorConfig { Code = "ImageNotFound", Description = "Образа нет в реестре кода" },
                new ErrorConfig { Code = "TaskNotFound", Description = "Задачи нет — удалена или ссылка устарела" },
                new ErrorConfig { Code = "TaskNotStarted", Description = "Задача ещё не в работе — веток задачи нет" },
                new ErrorConfig { Code = "ImageBuildFailed", Description = "Сборка не прошла (ошибка компиляции, версия занята) — запись сборки failed, ничего не опубликовано" },
            },
        };
    }

    /// <summary>
    /// The attribute's command name matches Method and ProcessName in the config above.
    /// </summary>
    [Command("Hub.Adapters.Images.Build", Exposure.External)]
    public class HubAdaptersImagesBuildFrontHandlerAsync : BaseFrontHandlerAsync
    {
        /// <summary>
        /// The constructor only forwards to the base, using the shared static config.
        /// </summary>
        public HubAdaptersImagesBuildFrontHandlerAsync(ILifetimeScope scope)
            : base(scope, HubAdaptersImagesBuildProcessConfig.Value) { }
    }
}
