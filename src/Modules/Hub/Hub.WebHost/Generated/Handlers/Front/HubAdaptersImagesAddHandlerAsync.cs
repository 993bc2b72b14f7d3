/*
 * Declares the settings for the external "Hub.Adapters.Images.Add" command and a front handler
 * class that binds to them. The static config names the method and process, lists the command's
 * input fields, the single Image result field and the three error codes the process can report.
 * The handler adds no behaviour of its own: it passes the Autofac lifetime scope and that config
 * to BaseFrontHandlerAsync.
 */
using Autofac;
using ProcessHandler.Core.Implementations.Front;
using ProcessHandler.Core.Settings;
using SAL.Abstractions;
using SAL.Schema;

namespace GenericHandlers.HubAdaptersImagesAdd
{
    public static class HubAdaptersImagesAddProcessConfig
    {
        /// <summary>
        /// Method and ProcessName carry the same string. Repositories and AdapterTypes are string
        /// arrays, and all other inputs are plain strings. The error codes cover a duplicate name,
        /// an empty repository list and an unknown repository.
        /// </summary>
        public static readonly FrontProcessConfig Value = new FrontProcessConfig
        {
            Method = "Hub.Adapters.Images.Add",
            HandlerType = "Async",
            ProcessName = "Hub.Adapters.Images.Add",
            SaveManual = true,
            SaveCompleted = true,
            CommandDto = new[]
            {
                new PropertyConfig { Name = "Name", Type = "string" },
                new PropertyConfig { Name = "Project", Type = "string" },
                new PropertyConfig { Name = "Kind", Type = "string" },
                new PropertyConfig { Name = "CurrentVersion", Type = "string" },
                new PropertyConfig { Name = "VersionLine", Type = "string" },
                new PropertyConfig { Name = "Repositories", Type = "string[]" },
                new PropertyConfig { Name = "AdapterTypes", Type = "string[]" },
                new PropertyConfig { Name = "Description", Type = "string" },
            },
            ResultDto = new[]
            {
                new PropertyConfig { Name = "Image", Type = "AdapterImageEntity" },
            },
            ErrorsDto = new[]
            {
                new ErrorConfig { Code = "NameAlreadyExists", Description = "Образ с таким именем уже есть в реестре" },
                new ErrorConfig { Code = "RepositoriesRequired", Description = "У образа не указаны репозитории, из которых он собирается" },
                new ErrorConfig { Code = "RepositoryNotFound", Description = "Репозитория нет в реестре кода" },
            },
        };
    }

    /// <summary>
    /// The command name in this attribute repeats the config's Method string.
    /// </summary>
    [Command("Hub.Adapters.Images.Add", Exposure.External)]
    public class HubAdaptersImagesAddFrontHandlerAsync : BaseFrontHandlerAsync
    {
        /// <summary>
        /// Every handler instance receives the same static readonly config object.
        /// </summary>
        public HubAdaptersImagesAddFrontHandlerAsync(ILifetimeScope scope)
            : base(scope, HubAdaptersImagesAddProcessConfig.Value) { }
    }
}
